using System;
using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// An axis-aligned body, placed by its feet, that moves through the voxel grid
/// one axis at a time. It stops at the first solid cell it meets and slides
/// along the other axes.
/// </summary>
public sealed class VoxelBody(float width, float height, float stepHeight)
{
    // Set back off a face it hits.
    const float Skin = 0.001f;

    public Vector3 Position;
    public Vector3 Velocity;
    public readonly float Width = width, Height = height;

    /// <summary>How tall a ledge the body climbs rather than stopping at.</summary>
    public float StepHeight = stepHeight;

    /// <summary>
    /// Whether water stops the body as a solid does. A boat rides the sea, so it
    /// must stop at the surface instead of sinking through it. A swimming body
    /// leaves this false.
    /// </summary>
    public bool WaterIsFloor;

    /// <summary>Whether anything stops the body falling.</summary>
    public bool OnGround;

    /// <summary>
    /// Whether the last <see cref="Move"/> was stopped sideways, and how far it
    /// climbed by stepping up ledges.
    /// </summary>
    public bool WalledHorizontally { get; private set; }
    public float StepRise { get; private set; }

    readonly float _halfWidth = width * 0.5f;
    readonly float _maxStep = MathF.Max(0.2f, width * 0.5f);

    // What stops the body: solid blocks, and water when it counts as a floor.
    bool Stops(BlockType block) => Blocks.IsSolid(block) || (WaterIsFloor && block == BlockType.Water);

    public Vector3 Centre => Position + new Vector3(0, Height * 0.5f, 0);

    // How far one sub-step of a shift may go.
    const float ShiftStride = 0.3f;

    /// <summary>
    /// Pushes the body by the delta without climbing ledges, and returns how far
    /// it actually went. The order is X, then Z, then Y. A body that already
    /// overlaps a solid is not moved. Velocity, ground and wall state are left
    /// as they were.
    /// </summary>
    public Vector3 Shift(IVoxelSource world, Vector3 delta)
    {
        // A body that is already overlapping would be set back against faces it is inside, so it
        // is not moved at all.
        if (delta == Vector3.Zero || IsColliding(world, Position)) return Vector3.Zero;

        // Shifting changes only the position.
        var was = Position;
        var wasVelocity = Velocity;
        bool wasGround = OnGround, wasWalled = WalledHorizontally;
        var wasStepRise = StepRise;

        // Sub-steps of at most 0.3 each. For example, a delta of length 1.0 becomes 4 steps of
        // 0.25.
        int steps = Math.Max(1, (int)MathF.Ceiling(delta.Length() / ShiftStride));
        var step = delta / steps;
        for (int n = 0; n < steps; n++)
        {
            MoveAxis(world, 0, step.X);
            MoveAxis(world, 2, step.Z);
            MoveAxis(world, 1, step.Y);
        }

        // MoveAxis zeroes velocity and sets OnGround when it hits something. All of this state is
        // restored so a shift changes only the position.
        Velocity = wasVelocity;
        OnGround = wasGround;
        WalledHorizontally = wasWalled;
        StepRise = wasStepRise;
        return Position - was;
    }

    /// <summary>
    /// Whether the body, with its feet at the given point, overlaps any cell
    /// that stops it.
    /// </summary>
    public bool IsColliding(IVoxelSource world, Vector3 feet)
    {
        int minX = (int)MathF.Floor(feet.X - _halfWidth);
        int maxX = (int)MathF.Floor(feet.X + _halfWidth);
        int minY = (int)MathF.Floor(feet.Y);
        int maxY = (int)MathF.Floor(feet.Y + Height);
        int minZ = (int)MathF.Floor(feet.Z - _halfWidth);
        int maxZ = (int)MathF.Floor(feet.Z + _halfWidth);
        for (int y = minY; y <= maxY; y++)
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    if (Stops(world.GetBlock(x, y, z))) return true;
        return false;
    }

    /// <summary>
    /// Advances by the delta in sub-steps no longer than half the width. Where a
    /// sideways move is blocked and the body is not rising, it tries to step up.
    /// Records whether the body was walled sideways and how far it climbed.
    /// </summary>
    public void Move(IVoxelSource world, Vector3 delta)
    {
        // Each sub-step is at most _maxStep, which is half the width but never under 0.2. For
        // example, a 0.6-wide body moving 1.0 takes ceil(1.0 / 0.3) = 4 steps of 0.25, so it
        // cannot pass through a one-block wall in a single step.
        int steps = (int)MathF.Ceiling(delta.Length() / _maxStep);
        if (steps < 1) steps = 1;
        var step = delta / steps;
        // These are reset on every Move, so they describe only the latest call.
        OnGround = false;
        WalledHorizontally = false;
        StepRise = 0;
        for (int i = 0; i < steps; i++)
        {
            var before = Position;
            var velocityBefore = Velocity;
            bool blockedX = MoveAxis(world, 0, step.X);
            bool blockedZ = MoveAxis(world, 2, step.Z);
            bool walled = blockedX || blockedZ;

            // Stepping up is only tried when the body is not rising, so a jump against a wall is
            // not lifted further.
            if (walled && Velocity.Y <= 0.01f)
                walled = !TryStepUp(world, before, step.X, step.Z, velocityBefore);

            if (walled) WalledHorizontally = true;
            MoveAxis(world, 1, step.Y);
        }
    }

    /// <summary>
    /// Climbs a ledge the way a character walks up a stair. It raises the feet by
    /// the step height, repeats the horizontal move, and lowers the feet back
    /// onto the ground. It fails, and leaves the body where it was, when the
    /// raised body would hit something, when nothing moved sideways, when there
    /// is no ground to land on, or when a boat would climb onto land.
    /// </summary>
    bool TryStepUp(IVoxelSource world, Vector3 origin, float dx, float dz, Vector3 carried)
    {
        var start = Position;
        bool groundWas = OnGround;
        float velocityWas = Velocity.Y;
        // The climb starts from the position before this sub-step's sideways move, not from where
        // the wall stopped the body.
        Position = origin with { Y = origin.Y + StepHeight };
        if (IsColliding(world, Position))
        {
            Position = start;
            return false;
        }

        bool blockedX = MoveAxis(world, 0, dx);
        bool blockedZ = MoveAxis(world, 2, dz);

        // Nothing moved sideways, so there is nothing to climb.
        float movedX = Position.X - start.X, movedZ = Position.Z - start.Z;
        // This threshold is a squared distance, so it means less than 0.001 of sideways travel.
        if (movedX * movedX + movedZ * movedZ < 1e-6f)
        {
            Position = start;
            return false;
        }

        // Lowering the feet decides whether the step lands anywhere.
        if (!MoveAxis(world, 1, -(StepHeight + Skin)))
        {
            Position = start;
            return false;
        }

        // A body that rides on water does not climb onto land.
        if (WaterIsFloor && LandsOnLand(world))
        {
            Position = start;
            // This branch runs after the drop has already set OnGround and zeroed Velocity.Y, so
            // both are put back along with the position.
            OnGround = groundWas;
            Velocity.Y = velocityWas;
            return false;
        }

        // Give back the horizontal speed the wall took, on the axes the raised
        // move did not block.
        if (!blockedX) Velocity.X = carried.X;
        if (!blockedZ) Velocity.Z = carried.Z;

        // How far the step raised the body.
        StepRise += MathF.Max(0, Position.Y - origin.Y);
        OnGround = true;
        return true;
    }

    /// <summary>Whether the cells just below the feet hold a solid block.</summary>
    bool LandsOnLand(IVoxelSource world)
    {
        // The probe sits 0.05 below the feet, which after a landing are Skin above the block, so
        // it reads the cell being stood on. It tests only solid blocks, so water under a boat does
        // not count as land.
        int feet = (int)MathF.Floor(Position.Y - 0.05f);
        int minX = (int)MathF.Floor(Position.X - _halfWidth);
        int maxX = (int)MathF.Floor(Position.X + _halfWidth);
        int minZ = (int)MathF.Floor(Position.Z - _halfWidth);
        int maxZ = (int)MathF.Floor(Position.Z + _halfWidth);
        for (int z = minZ; z <= maxZ; z++)
            for (int x = minX; x <= maxX; x++)
                if (Blocks.IsSolid(world.GetBlock(x, feet, z))) return true;
        return false;
    }

    // Moves along one axis. If the body then overlaps a cell that stops it, the
    // body is set back against that cell's face and the move reports blocked.
    // A downward move checks from the top layer down.
    bool MoveAxis(IVoxelSource world, int axis, float amount)
    {
        // A zero move skips the overlap check, so it never reports blocked even if the body is
        // already overlapping.
        if (amount == 0) return false;
        switch (axis)
        {
            case 0: Position.X += amount; break;
            case 1: Position.Y += amount; break;
            default: Position.Z += amount; break;
        }

        int minX = (int)MathF.Floor(Position.X - _halfWidth);
        int maxX = (int)MathF.Floor(Position.X + _halfWidth);
        int minY = (int)MathF.Floor(Position.Y);
        int maxY = (int)MathF.Floor(Position.Y + Height);
        int minZ = (int)MathF.Floor(Position.Z - _halfWidth);
        int maxZ = (int)MathF.Floor(Position.Z + _halfWidth);

        bool descending = axis == 1 && amount < 0;
        for (int cell = 0; cell <= maxY - minY; cell++)
        for (int z = minZ; z <= maxZ; z++)
        for (int x = minX; x <= maxX; x++)
        {
            // Going down, the highest cell in the box is checked first so the feet settle on the
            // top of a stack. Checking from the bottom would land the body on a lower block it is
            // already inside.
            int y = descending ? maxY - cell : minY + cell;
            if (!Stops(world.GetBlock(x, y, z))) continue;
            switch (axis)
            {
                case 0:
                    // The body is set back against the face of the blocking cell, with Skin as a
                    // gap so the next overlap test does not count the face it is touching.
                    Position.X = amount > 0 ? x - _halfWidth - Skin : x + 1 + _halfWidth + Skin;
                    Velocity.X = 0;
                    return true;
                case 1:
                    if (amount > 0) Position.Y = y - Height - Skin;
                    else
                    {
                        Position.Y = y + 1 + Skin;
                        OnGround = true;
                    }
                    Velocity.Y = 0;
                    return true;
                default:
                    Position.Z = amount > 0 ? z - _halfWidth - Skin : z + 1 + _halfWidth + Skin;
                    Velocity.Z = 0;
                    return true;
            }
        }
        return false;
    }
}
