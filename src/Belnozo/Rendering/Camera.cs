using System;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// The player's eye into the world: a position, and the <see cref="Yaw"/>/<see cref="Pitch"/> the mouse turns it by, with one
/// matrix getter per way the renderer asks. The scene projection may be reversed-Z and carries this frame's jitter; the
/// map projection ends at <see cref="MapFarPlane"/> and carries neither.
/// </summary>
public sealed class Camera
{
    public Vector3 Position;
    public float Yaw;           // horizontal, radians
    public float Pitch;         // vertical, radians
    public float FovDegrees = 70f;
    public float NearPlane = WorldScale.ToVoxels(0.1f);
    public float FarPlane = WorldScale.ToVoxels(6800f);
    public float AspectRatio = 16f / 9f;

    /// <summary>Reversed-Z for the scene projection: near at depth 1, far at 0.</summary>
    public bool UseReversedZ;
    /// <summary>Clip-space translation added to <see cref="ViewProjectionScene"/>, in NDC units;
    /// <see cref="ViewProjectionSceneSteady"/> leaves it out.</summary>
    public Vector2 Jitter;

    public Matrix4x4 Projection => BuildProjection(FarPlane);

    private Matrix4x4 BuildProjection(float farPlane)
    {
        // f is cot(fov / 2). At 70 degrees it is about 1.428.
        float f = 1f / MathF.Tan(FovDegrees * MathF.PI / 180f * 0.5f);
        // Negative whenever far lies beyond near. This gives the standard OpenGL depth mapping of
        // -1 at near and +1 at far.
        float r = NearPlane - farPlane;
        return new Matrix4x4
        {
            M11 = f / AspectRatio,
            M22 = f,
            M33 = (farPlane + NearPlane) / r,
            M34 = -1f,
            M43 = 2f * farPlane * NearPlane / r,
            M44 = 0f,
        };
    }

    public Matrix4x4 ViewProjection => View * Projection;
    public static readonly float MapFarPlane = WorldScale.ToVoxels(1200f);
    /// <summary>The camera's view through a projection that ends at <see cref="MapFarPlane"/>, never jittered or
    /// reversed.</summary>
    public Matrix4x4 ViewProjectionMap => View * BuildProjection(MapFarPlane);
    public Matrix4x4 ProjectionReversed
    {
        get
        {
            float f = 1f / MathF.Tan(FovDegrees * MathF.PI / 180f * 0.5f);
            // Maps near to depth 1 and far to 0. This suits a 0-to-1 clip depth with a
            // greater-than depth test.
            float r = FarPlane - NearPlane;
            return new Matrix4x4
            {
                M11 = f / AspectRatio,
                M22 = f,
                M33 = NearPlane / r,
                M34 = -1f,
                M43 = NearPlane * FarPlane / r,
                M44 = 0f,
            };
        }
    }

    /// <summary>The steady scene projection plus this frame's jitter.</summary>
    public Matrix4x4 ViewProjectionScene => Jitter == Vector2.Zero ? ViewProjectionSceneSteady :
        ViewProjectionSceneSteady * Matrix4x4.CreateTranslation(Jitter.X, Jitter.Y, 0f);

    /// <summary>The scene projection without jitter, reversed when <see cref="UseReversedZ"/> is set.</summary>
    public Matrix4x4 ViewProjectionSceneSteady => View * (UseReversedZ ? ProjectionReversed : Projection);

    public float BoomLength = WorldScale.ToVoxels(5f);
    public float ShoulderOffset = WorldScale.ToVoxels(0.75f);

    /// <summary>The aim zoom a spear's aim uses.</summary>
    public const float SpearAimZoom = 0.45f;
    /// <summary>The shoulder offset, in metres, a spear's aim settles at.</summary>
    public const float SpearAimShoulderMetres = 1.1f;
    private static readonly float AimBoomLength = WorldScale.ToVoxels(2.1f);
    private static readonly float AimShoulderOffset = WorldScale.ToVoxels(0.95f);
    /// <summary>Overrides <see cref="AimShoulderOffset"/>, in voxels, while set; null keeps the stock offset. Read fresh
    /// each time <see cref="FollowThirdPerson"/> runs.</summary>
    public float? AimShoulder;
    /// <summary>The aim-side shoulder offset that makes <see cref="FollowThirdPerson"/> settle at
    /// <paramref name="metres"/> at aim zoom <paramref name="atZoom"/>, lerping from the 0.75 m resting shoulder. The zoom
    /// is floored at 0.05 so a zero zoom never divides by zero.</summary>
    public static float AimShoulderFor(float metres, float atZoom)
    {
        float rest = WorldScale.ToVoxels(0.75f);
        // Solves the lerp for its aim end. For example, 1.1 m at zoom 0.45 gives 0.75 + 0.35 /
        // 0.45, which is about 1.53 m in voxels.
        return rest + (WorldScale.ToVoxels(metres) - rest) / MathF.Max(0.05f, atZoom);
    }

    /// <summary>The aim-side shoulder <see cref="FollowThirdPerson"/> falls back to whenever <see cref="AimShoulder"/> is
    /// null.</summary>
    public static float StockAimShoulder => AimShoulderOffset;

    /// <summary>The aim-side shoulder that settles at <see cref="SpearAimShoulderMetres"/> at
    /// <see cref="SpearAimZoom"/>.</summary>
    public static readonly float SpearAimShoulder = AimShoulderFor(SpearAimShoulderMetres, SpearAimZoom);
    /// <summary>Places the eye on a boom behind and to the right of <paramref name="pivot"/>. <paramref name="aimZoom"/>
    /// lerps the boom length and shoulder toward the aim values, and <paramref name="boomScale"/> (floored at 0.1) scales
    /// the boom. The boom is marched out in steps and stops short of the first blocked point, with a 0.28 m
    /// clearance.</summary>
    public void FollowThirdPerson(Vector3 pivot, Func<Vector3, bool> isBlocked, float aimZoom = 0f, float boomScale = 1f)
    {
        Vector3 facing = Forward;
        var right = Vector3.Normalize(Vector3.Cross(facing, Vector3.UnitY));   // shoulder to the player's own right
        // The AimZoom aim-lerp's boom, BoomLength at zoom 0 toward AimBoomLength at zoom 1
        float boom = float.Lerp(BoomLength, AimBoomLength, aimZoom) * MathF.Max(0.1f, boomScale);
        float shoulderTarget = float.Lerp(ShoulderOffset, AimShoulder ?? AimShoulderOffset, aimZoom);
        // The owning tab may override the aim-side offset. When that pushes the shoulder out past the stock one,
        // pull it back toward the resting shoulder in steps while the shoulder point is blocked.
        if (AimShoulder is { } shoulderLive && shoulderLive > AimShoulderOffset && shoulderTarget > ShoulderOffset)
        {
            float wanted = shoulderTarget;
            // Up to six probes. The last one reaches the resting shoulder, which is used even if
            // still blocked.
            for (int i = 1; i <= 6; i++)
            {
                // Checks the current target, then steps it one sixth of the way back toward the
                // resting shoulder.
                if (!isBlocked(pivot + right * shoulderTarget)) break;
                shoulderTarget = float.Lerp(wanted, ShoulderOffset, i / 6f);
            }
        }

        var shoulder = pivot + right * shoulderTarget;
        var desired = shoulder - facing * boom;   // dolly back opposite the facing direction
        float clearance = WorldScale.ToVoxels(0.28f);   // a little clearance, so the eye is never jammed against the face of a wall

        // March out from the shoulder toward the boom target in fixed steps, stopping as soon as
        // the next step would pass a block, so the camera never swings through a wall.
        int steps = Math.Max(4, (int)(boom * 8f));   // about eight probes to the voxel
        var resting = desired;
        for (int i = 1; i <= steps; i++)
        {
            float distance = boom * i / steps;
            var trial = shoulder - facing * distance;
            if (isBlocked(trial))
            {
                // The previous (known clear) position, pulled in toward the player by the wall
                // clearance so the eye is never jammed against the surface it stopped at.
                float safeDistance = MathF.Max(0f, distance - boom / steps - clearance);
                resting = shoulder - facing * safeDistance;
                break;
            }
        }

        Position = resting;
    }

    /// <summary>The world-space point at distance <paramref name="distance"/> in front of this camera along its own view,
    /// <paramref name="ndcX"/> across and <paramref name="ndcY"/> up in normalised device coordinates. Derived straight
    /// from the half-height tangent and the aspect ratio rather than by inverting the view-projection matrix.</summary>
    public Vector3 PointAtNdc(float ndcX, float ndcY, float distance)
    {
        var forward = Forward;
        // This cross product degenerates when looking straight up or down, and ClampPitch keeps
        // pitch short of that.
        var right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        // right cross forward gives the camera's up, already unit length since the two are
        // orthonormal.
        var up = Vector3.Cross(right, forward);
        float halfHeight = distance * MathF.Tan(FovDegrees * MathF.PI / 180f * 0.5f);
        float halfWidth = halfHeight * AspectRatio;
        return Position + forward * distance + right * (ndcX * halfWidth) + up * (ndcY * halfHeight);
    }

    public const float StudioYaw = -MathF.PI / 2f;

    /// <summary>A copy of this camera's eye and projection, turned to <see cref="StudioYaw"/> with a level pitch.</summary>
    public Camera Studio() => new()
    {
        Position = Position,
        Yaw = StudioYaw,
        Pitch = 0f,
        FovDegrees = FovDegrees,
        NearPlane = NearPlane,
        FarPlane = FarPlane,
        AspectRatio = AspectRatio,
    };

    /// <summary>
    /// Yaw 0 faces +X and positive pitch looks up. A yaw of -pi/2 faces -Z.
    /// </summary>
    public Vector3 Forward => Vector3.Normalize(new Vector3(
        MathF.Cos(Yaw) * MathF.Cos(Pitch),
        MathF.Sin(Pitch),
        MathF.Sin(Yaw) * MathF.Cos(Pitch)));

    /// <summary>The direction the player is walking: straight ahead, but sitting flat on the ground, so
    /// lifting or dropping the gaze never turns the body into the air or into the earth.</summary>
    public Vector3 FlatForward => Vector3.Normalize(new Vector3(MathF.Cos(Yaw), 0f, MathF.Sin(Yaw)));

    /// <summary>The player's own right across <see cref="FlatForward"/>.</summary>
    public Vector3 Right => Vector3.Normalize(Vector3.Cross(FlatForward, Vector3.UnitY));

    public Matrix4x4 View => Matrix4x4.CreateLookAt(Position, Position + Forward, Vector3.UnitY);

    /// <summary>Keeps the pitch just short of straight up or down.</summary>
    public void ClampPitch() => Pitch = Math.Clamp(Pitch, -1.5607964f, 1.5607964f);

    private readonly Vector4[] _frustum = new Vector4[6];

    /// <summary>Extracts the six planes of <see cref="ViewProjectionScene"/> for <see cref="IsBoxVisible"/>.</summary>
    public void UpdateFrustum()
    {
        var m = ViewProjectionScene;
        // Row-vector convention: a plane is the fourth column plus or minus another column, so a
        // point p is inside when dot((p, 1), plane) is at least 0.
        _frustum[0] = new Vector4(m.M14 + m.M11, m.M24 + m.M21, m.M34 + m.M31, m.M44 + m.M41);   // left
        _frustum[1] = new Vector4(m.M14 - m.M11, m.M24 - m.M21, m.M34 - m.M31, m.M44 - m.M41);   // right
        _frustum[2] = new Vector4(m.M14 + m.M12, m.M24 + m.M22, m.M34 + m.M32, m.M44 + m.M42);   // bottom
        _frustum[3] = new Vector4(m.M14 - m.M12, m.M24 - m.M22, m.M34 - m.M32, m.M44 - m.M42);   // top
        if (UseReversedZ)
        {
            // Near sits at depth 1 and far at 0, so the depth planes come from the other side.
            _frustum[4] = new Vector4(m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43);
            // With reversed Z, depth at or above 0 is the far bound and depth at or below w is the
            // near bound.
            _frustum[5] = new Vector4(m.M13, m.M23, m.M33, m.M43);
        }
        else
        {
            // Standard OpenGL clip depth runs from -w to w.
            _frustum[4] = new Vector4(m.M14 + m.M13, m.M24 + m.M23, m.M34 + m.M33, m.M44 + m.M43);
            _frustum[5] = new Vector4(m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43);
        }
        for (int i = 0; i < 6; i++)
        {
            var p = _frustum[i];
            float length = new Vector3(p.X, p.Y, p.Z).Length();
            // Normalising makes W a true distance. A zero-length normal is left as it is.
            if (length > 0f) _frustum[i] = p / length;
        }
    }

    /// <summary>Whether an axis-aligned box reaches into the frustum last set by <see cref="UpdateFrustum"/>.</summary>
    public bool IsBoxVisible(Vector3 min, Vector3 max)
    {
        for (int i = 0; i < 6; i++)
        {
            var p = _frustum[i];
            // The AABB corner that lies furthest along the plane normal.
            float x = p.X >= 0 ? max.X : min.X;
            float y = p.Y >= 0 ? max.Y : min.Y;
            float z = p.Z >= 0 ? max.Z : min.Z;
            // If even the corner furthest along the normal lies behind a plane, the whole box is
            // outside. This test can keep some boxes that are in fact off-screen, but never drops
            // a visible one.
            if (p.X * x + p.Y * y + p.Z * z + p.W < 0f) return false;
        }
        return true;
    }
}
