using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for world-boss designs: helpers that author a boss on the design canvas,
/// turn it into a boss card, and compare its cells and marks.
/// </summary>
public static partial class WorldBossSelfTest
{
    private const MobMaterial Black = MobMaterial.HairBlack;

    /// <summary>
    /// A boss authored at the canvas: a black body with shoulders, iron legs beneath it,
    /// three bone eyes on its back face each marked as a weak point, arm and leg joints,
    /// a hand and a foot.
    /// </summary>
    private static MobDesign CanvasBoss(int k, int halfWidth = 7, int height = 40, int depth = 8)
    {
        var d = new MobDesign(k) { Name = "Canvas Boss", Flies = true };
        void Box(int x0, int x1, int y0, int y1, int z0, int z1, MobMaterial material)
        {
            // Each coarse block covers k fine slices. With k = 2 and z from 12 to 19, this fills
            // slices 24 to 39.
            for (int s = z0 * k; s <= (z1 + 1) * k - 1; s++)
                d.Fill(x0 * k, y0 * k, (x1 + 1) * k - 1, (y1 + 1) * k - 1, s, material);
        }
        int cx = 32;
        // With a height of 40, top is 49, so the body fills rows 10 to 49 and the legs fill rows 0
        // to 9 beneath it.
        int top = 10 + height - 1;
        // The body is centred on slice 16. A depth of 8 gives a zFront of 12 and a zBack of 19.
        int zFront = 16 - depth / 2;
        int zBack = 16 + depth / 2 - 1;

        // The body — one black mass.
        Box(cx - halfWidth, cx + halfWidth - 1, 10, top, zFront, zBack, Black);
        // Black shoulders either side, and iron legs beneath the body.
        Box(cx - halfWidth - 10, cx - halfWidth - 1, top - 4, top - 1, 15, 16, Black);
        Box(cx + halfWidth, cx + halfWidth + 9, top - 4, top - 1, 15, 16, Black);
        Box(cx - halfWidth + 1, cx - halfWidth + 2, 0, 9, 15, 16, MobMaterial.Iron);
        Box(cx + halfWidth - 2, cx + halfWidth - 1, 0, 9, 15, 16, MobMaterial.Iron);
        // Three bone eyes on the back face, each marked as a weak point.
        foreach (int ex in new[] { cx - 3, cx, cx + 3 })
        {
            Box(ex - 1, ex, top - 8, top - 7, zBack, zBack, MobMaterial.Bone);
            // The weak point sits on the last fine slice of the back face, the outer surface of
            // the eye.
            d.MarkWeakPoint(ex * k, (top - 8) * k, (zBack + 1) * k - 1);
        }
        // Arm joints at the shoulders, leg joints at the hips, a hand and a foot.
        d.MarkJoint(MobJointKind.Arm, (cx - halfWidth) * k, (top - 4) * k, 15 * k, (cx - halfWidth) * k, top * k - 1);
        // The -1 keeps the right joint on the body's last fine column, mirroring the left joint at
        // its first.
        d.MarkJoint(MobJointKind.Arm, (cx + halfWidth) * k - 1, (top - 4) * k, 15 * k, (cx + halfWidth) * k - 1, top * k - 1);
        d.MarkJoint(MobJointKind.Leg, (cx - halfWidth + 1) * k, 10 * k, 15 * k, (cx - halfWidth + 3) * k - 1, 10 * k);
        d.MarkJoint(MobJointKind.Leg, (cx + halfWidth - 2) * k, 10 * k, 15 * k, (cx + halfWidth) * k - 1, 10 * k);
        d.MarkHand((cx - halfWidth - 10) * k, (top - 3) * k, 15 * k);
        d.MarkFoot((cx - halfWidth + 1) * k, 0, 15 * k);
        return d;
    }

    /// <summary>
    /// Paints a line of black cells from behind the body's top corner back to the canvas's
    /// back wall, up to the canvas's top, then out along the width to one cell short of
    /// the edge. Returns every cell laid, in the order painted.
    /// </summary>
    private static List<(int x, int y, int s)> ReachForTheCorner(MobDesign d, int halfWidth = 7, int height = 40, int depth = 8)
    {
        // Here k is the body's centre column, the same 32 as cx in CanvasBoss, not the detail.
        // hipX is the last fine column of the body's right side: with detail 2 and halfWidth 7,
        // (32 + 7) * 2 - 1 = 77.
        int k = 32, detail = d.Detail;
        int top = 10 + height - 1;
        int zBack = 16 + depth / 2 - 1;
        int hipX = (k + halfWidth) * detail - 1;
        int topY = (top + 1) * detail - 1;
        int backS = (zBack + 1) * detail - 1;
        var laid = new List<(int, int, int)>();
        void Lay(int px, int py, int ps)
        {
            // A refused paint throws and names the cell, so a failure shows where the line
            // stopped.
            if (!d.Paint(px, py, ps, MobMaterial.HairBlack))
                throw new InvalidOperationException($"the line of blocks was refused at {px},{py},{ps}");
            // Kept in the order painted.
            laid.Add((px, py, ps));
        }
        // Run back through the slices from behind the body to the canvas's back wall.
        for (int s = backS + 1; s <= d.CanvasSlices - 1; s++) Lay(hipX, topY, s);
        // Climb to the canvas's top.
        for (int y = topY + 1; y <= d.CanvasHeight - 1; y++) Lay(hipX, y, d.CanvasSlices - 1);
        // Then walk out along the width to one cell short of the edge.
        for (int x = hipX + 1; x <= d.CanvasWidth - 2; x++) Lay(x, d.CanvasHeight - 1, d.CanvasSlices - 1);
        return laid;
    }

    private static MobBlueprint CanvasBossPrint(MobDesign design, string id = "canvas_boss", float size = 76f) =>
        design.ToBlueprint(id, new MobBlueprint { HeightMetres = size, WorldBoss = new WorldBossCard { Health = 4321f, SizeMetres = size, MinionDesign = "" } },
            false);

    /// <summary>
    /// Comparing as a set ignores cell order and duplicates.
    /// </summary>
    private static HashSet<(int x, int y, int s, MobMaterial material)> CellSet(IEnumerable<MobCellData> cells) =>
        new(cells.Select(c => (c.X, c.Y, c.S, c.Material)));

    /// <summary>
    /// Each kind of mark is sorted on its own, so the order marks are stored in cannot change the
    /// string. The kinds always appear in the order feet, hands, weak points, joints.
    /// </summary>
    private static string Marks(MobBlueprint print) => string.Join(';',
        print.Feet.Select(f => $"f{f.X},{f.Y},{f.S}").Order()
            .Concat(print.Hands.Select(h => $"h{h.X},{h.Y},{h.S}").Order())
            .Concat(print.WeakPoints.Select(w => $"w{w.X},{w.Y},{w.S}").Order())
            .Concat(print.Joints.Select(j => $"j{j.Kind}{j.X},{j.Y},{j.S},{j.X2},{j.Y2}").Order()));
}
