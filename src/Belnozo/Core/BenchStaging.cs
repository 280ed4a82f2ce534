using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Stands a player at a bench and drops the tool in that player's hand - the same tool the craft trades run on.
/// Which stands are reachable and which views stand, belongs to the caller.
/// </summary>
public sealed record BenchStaging(ItemDefinition Tool, string ReadyClip, string StrikeClip)
{
    public const string PencilId = "tool_drafting_pencil";
    public const string DraftReadyClip = "draft-ready";
    public const string DraftClip = "draft";
    public const string DraftSound = "draft_stroke";
    public const float FrontGapFrom = 0.6f;
    public const float FrontGapTo = 2.5f;
    public const float FrontGapStep = 0.05f;

    /// <summary>
    /// The stroke the drawing is made with is the cutter sub holding a drafting pencil, and it happens in
    /// hand rather than over a vise - so there is no tool snapped to the bench.
    /// </summary>
    public static BenchStaging Of(BenchKind bench)
    {
        // Every craft has already stroked once before its session opens, so every tool a real
        // craft station shows is at rest. Standing the bench's own ITEM in the hand is what let
        // a carbide saw meet the stock before the stroke where a diamond one had to be queued.
        if (TradeJobs.TradeOf(bench) is { } trade)
            return new BenchStaging(TradeJobs.ToolOf(trade), BenchArm.ReadyClip(trade), BenchArm.StrikeClip(trade));
        // Any bench with a trade has returned above, so from here on only benches without a trade
        // are handled, and of those only Drafting gets a staging; every other kind gets null,
        // which callers must expect.
        if (bench != BenchKind.Drafting)
            return null; // vise/kiln and the non-machining stations are stamping-only

        // A held-turning strike - the asset eases onto the aim and the rootmotion walks it south.
        // StandsAtFront puts the stand on the commanded side and overrides the facing lock below,
        // so prepare-time staging and every render path agree which side the player works from.
        return new BenchStaging(Pencil(), DraftReadyClip, DraftClip) { StandsAtFront = true };
    }

    /// <summary>
    /// The drawing is made AT the plate, so a bench that offers it stands its player on the front
    /// edge even where the swing can be read from behind.
    /// </summary>
    public bool StandsAtFront { get; init; }

    /// <summary>The direction a placed prop's front faces, from its rotation.</summary>
    public static (int X, int Z) FrontOf(int rotation)
    {
        // Rotation 0 faces (0, -1); each quarter turn maps (cos, sin) to (-sin, cos), so rotation
        // 1 gives (1, 0), 2 gives (0, 1) and 3 gives (-1, 0).
        int cos = 0, sin = -1; // mesh long axis in its own space
        // The double modulo folds negative rotations into 0..3, so -1 turns the same way as 3 and
        // 5 the same way as 1.
        for (int i = 0, turns = ((rotation % 4) + 4) % 4; i < turns; i++)
        {
            (cos, sin) = (-sin, cos);
        }

        return (cos, sin);
    }

    /// <summary>Where the player stands, which way they face, and where his aim points while they do.</summary>
    public readonly record struct Stance(Vector3 Stand, float Facing, float View);

    /// <summary>
    /// One placed bench - position, rotation and the bounds the staging works from.
    /// </summary>
    public readonly record struct BenchPlace(Vector3 At, int Rotation, float HalfX, float HalfZ);

    /// <summary>
    /// Level ground is tried first, then one block up, then one block down, so a spot on a single
    /// step still counts as footing.
    /// </summary>
    static readonly float[] FootingSteps = { 0f, 1f, -1f };

    /// <summary>Where a drafting strike stands, looks, and rests his aim while it swings.</summary>
    public Stance StanceAt(BenchPlace bench, Vector3 from, Func<Vector3, bool> fits,
        Func<Vector3, bool> airy)
    {
        // One rule for both: the plate's own long axis when its ends are clear, the free side otherwise.
        var (stand, facing) = TradeJobs.BenchStance(bench.At, from);
        if (!StandsAtFront)
        {
            // Without the front rule, the view is simply the facing, and no clear-air search is
            // made.
            return new Stance(stand, facing, facing);
        }

        // A bench that offers the services takes its player at the front edge, however the slab lies.
        // Where a floating inserter, turntable or mag pad has taken that edge, the next fare from the
        // front that is really standable is used rather than doubling up on top of one - scanning out
        // first, so a bench boxed in on that side still takes its player on the commanded one.
        var (cos, sin) = FrontOf(bench.Rotation);
        // The bench's half extent along the front axis; with a quarter-turn axis one term is
        // always zero, so a bench of HalfX 1.5 and HalfZ 0.5 at rotation 1 gives 1.5.
        float halfDepth = MathF.Abs(cos) * bench.HalfX + MathF.Abs(sin) * bench.HalfZ;
        // The facing points back toward the bench, against the front direction; with (cos, sin) =
        // (1, 0) this is Atan2(0, -1) = pi.
        float toTheFront = MathF.Atan2(-sin, -cos);
        // Gaps from 0.6 to 2.5 in 0.05 steps make 39 tries; the small epsilon keeps the 2.5 end
        // from dropping out through float accumulation.
        for (float gap = FrontGapFrom; gap <= FrontGapTo + 0.0001f; gap += FrontGapStep)
        {
            var spot = new Vector3(bench.At.X + cos * (halfDepth + gap), bench.At.Y,
                bench.At.Z + sin * (halfDepth + gap));
            if (Footing(spot, fits) is not { } front)
            {
                continue;
            }

            return new Stance(front, toTheFront, ViewBehind(front, toTheFront, airy));
        }

        // The fallback walks outward along the line from the bench to the stand TradeJobs chose,
        // ignoring height.
        var away = new Vector3(stand.X - bench.At.X, 0f, stand.Z - bench.At.Z);
        float distance = away.Length();
        // When the stand sits on the bench centre, the direction is left at zero, so every step of
        // the scan below tests the same spot.
        if (distance > 0.0001f)
        {
            away /= distance;
        }

        // Everywhere around it is taken - still farther out than ever, if there is footing there.
        for (float spot = distance; spot <= distance + 3f; spot += 0.25f)
        {
            var out_ = new Vector3(bench.At.X + away.X * spot, bench.At.Y,
                bench.At.Z + away.Z * spot);
            if (Footing(out_, fits) is not { } door)
            {
                continue;
            }

            // Looking back at the escape is never arranged. Where the way out is a hatch, the cutter
            // disc and bar are at the player's back, and paying the strike physics no heed they swing
            // on through the top before they read none of the way home.
            return new Stance(door, facing, ViewBehind(door, facing, airy));
        }

        // With no footing in either scan, the player stays where they came from.
        return new Stance(from, facing, ViewBehind(from, facing, airy));
    }

    /// <summary>The first height at which <paramref name="fits"/> accepts the player standing on that ground.</summary>
    static Vector3? Footing(Vector3 spot, Func<Vector3, bool> fits)
    {
        foreach (float step in FootingSteps)
        {
            var standing = new Vector3(spot.X, spot.Y + step, spot.Z);
            if (fits(standing))
            {
                return standing;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns alternate left and right in growing steps of roughly a fifth of a circle, so the view
    /// nearest straight back wins when several are clear.
    /// </summary>
    static readonly float[] ViewTurns = { 0f, 0.63f, -0.63f, 1.26f, -1.26f, 1.9f, -1.9f };

    /// <summary>
    /// How far the eyes sit back from the stance, and how much higher than it, when nothing is aimed.
    /// </summary>
    public static readonly float BoomVoxels = WorldScale.ToVoxels(3.2f);

    public static readonly float RiseVoxels = WorldScale.ToVoxels(0.55f);

    /// <summary>
    /// The first view behind the player whose whole boom and eye point are in open air, or the facing
    /// itself when none is.
    /// </summary>
    static float ViewBehind(Vector3 stand, float facing, Func<Vector3, bool> airy)
    {
        // Never straight along the way out: the eyes boom back on that line and read the hatch above,
        // which is open, as the camera being in the open.
        float back = facing + MathF.PI;
        foreach (float turn in ViewTurns)
        {
            float view = back + turn;
            // The crown and the wall-run corner are checked at every step of the boom too - the
            // eyes stop once they meet anything or reach the distance they stop on, and the head
            // only moved once that whole way had no wall and no ceiling in it.
            bool clear = true;
            // Each whole voxel along the boom is tested at eye height, not just the end point, so
            // a thin wall between player and eye rejects the view.
            for (float at = 1f; at <= BoomVoxels + 0.001f && clear; at += 1f)
            {
                clear = airy(new Vector3(stand.X + MathF.Cos(view) * at,
                    stand.Y + Player.Height * 0.62f + RiseVoxels, stand.Z + MathF.Sin(view) * at));
            }

            if (clear && airy(EyeFor(stand, view)))
            {
                return view;
            }
        }

        // If no turn is clear, the view falls back to the facing itself, not the reverse.
        return facing;
    }

    /// <summary>Where the eyes sit for a given stance and point of view.</summary>
    public static Vector3 EyeFor(Vector3 stand, float view)
    {
        // Back along the view on the horizontal so a glancing view cannot pull the eyes into a wall.
        return new Vector3(stand.X + MathF.Cos(view) * BoomVoxels, stand.Y + Player.Height * 0.62f + RiseVoxels,
            stand.Z + MathF.Sin(view) * BoomVoxels);
    }

    /// <summary>The rotation of the prop whose saved position matches, or 0.</summary>
    public static int TurnAt(IEnumerable<(string Asset, Vector3 At, bool Built, int Rotation)> props,
        Vector3 at, string assetId)
    {
        foreach (var prop in props)
        {
            // Position must match exactly as a float, while the asset id match ignores case.
            if (prop.At == at && string.Equals(prop.Asset, assetId, StringComparison.OrdinalIgnoreCase))
                return prop.Rotation;
        }
        // Zero doubles as both "not found" and a real unturned rotation, so callers cannot tell
        // the two apart.
        return 0;
    }

    /// <summary>
    /// The tool the drawing is drawn with.
    /// </summary>
    public static ItemDefinition Pencil()
    {
        // A new definition is built on every call, not cached.
        return new ItemDefinition
        {
            Id = PencilId,
            Name = "Drafting Pencil",
            Category = ItemCategory.Weapon,
            Archetype = Archetype.Sword,
            Visual = new ItemVisual { Primary = "#2F2F36", Secondary = "#E3A93C", Accent = "#B24A3A" }
        };
    }
}
