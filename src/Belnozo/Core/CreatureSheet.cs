using System.Numerics;
using Belnozo.World;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.Animation;
using Belnozo.Entities;

namespace Belnozo.Core;

/// The whole vocabulary of a drawn creature in one sheet - every blow of the author's own chain and
/// the throw, frame by frame, from every angle.
///
/// Per-part rotation is state now (a.61), so this re-derives nothing: it feeds the engine's own matrices
/// through <c>CreatureHold.LimbMatrixFor</c>/<c>HeldItemTransform</c>, the same functions the game's
/// draw path calls, and the outgoing blow rides the game's own chain (a.65) via its swing cue and
/// <c>ShooterState.SwingTurn</c>. The before half is the entry before the shown blow and the after half
/// the blow itself - exactly what a swing fires when the previous blow has landed.
internal static class CreatureSheet
{
    private static readonly Vector3 Paper = new(0.13f, 0.14f, 0.16f);
    private static readonly Vector3 Grid = new(0.55f, 0.6f, 0.68f);
    private static readonly Vector3 Ink = new(0.88f, 0.9f, 0.94f);
    // Flat tints so a limb reads against the body without relying on the bake's face shading.
    private static readonly Vector3 BodyTint = new(0.78f, 0.78f, 0.82f);
    private static readonly Vector3 MainArmTint = new(0.98f, 0.42f, 0.20f);
    private static readonly Vector3 OffArmTint = new(0.25f, 0.78f, 0.42f);
    private static readonly Vector3 LegTint = new(0.30f, 0.48f, 0.98f);
    private static readonly Vector3 MainWeaponTint = new(1f, 0.88f, 0.25f);
    private static readonly Vector3 OffWeaponTint = new(0.70f, 0.95f, 0.30f);
    private static readonly Vector3 MainTipDot = new(0.35f, 0.95f, 1f);

    private sealed class Frame
    {
        public Matrix4x4 Trunk;
        public readonly List<Matrix4x4> Limbs = [];
        public Matrix4x4 Main;
        public Matrix4x4 Off;
        public Vector3 MainTip;
        public Vector3 OffTip;

        /// False once a thrown weapon has left the hand - that frame then shows every limb with no
        /// weapon in the hand, not a held render of it.
        public bool Holding = true;
    }

    public static string Render(
        string output,
        string title,
        MobBlueprint print,
        ItemDefinition main,
        ItemDefinition? off,
        SwingSet set,
        int run,
        string[] views,
        int frames = 6,
        float px = 1f,
        float walk = 0f,
        float? throwPitch = null,
        float? aimInPitch = null
    )
    {
        var metrics = CreatureHold.MeasureBody(print);
        var parts = MobParts.Split(print);
        var chunks = MobDesign.ModelChunks(print.Detail);

        var heldGrip = MobArms.GripFrom(print, parts);
        if (heldGrip is null)
            throw new InvalidOperationException("the design has no weapon grip");

        var grip = heldGrip.Value;
        var offGrip = MobArms.GripFrom(print, parts, grip.ArmOrder);
        var mainModel = HeadlessModels.Weapon(main);
        var offModel = off is null ? null : HeadlessModels.Weapon(off);
        var mainScale = RangedHold.ItemScaleFor(main) * CreatureHold.WeaponSizeFor(print);
        var offScale = off is null ? 1f : RangedHold.ItemScaleFor(off) * CreatureHold.WeaponSizeFor(print);
        var mainStyle = SceneRenderer.CarryStyleFor(main, false, false);
        var offStyle = off is null ? mainStyle : SceneRenderer.CarryStyleFor(off, false, false);

        VoxelModel Model(MobPart part) =>
            VoxelModel.Headless(
                VoxelModel.Bake(canvas =>
                {
                    foreach (var c in part.Cells)
                    {
                        var (x, y, z) = MobDesign.ChunkCellOf(c.X, c.Y, c.S);
                        canvas.Set(x, y, z, MobDesign.BlockOf(c.Material));
                    }
                }, chunks.Item1, chunks.Item2, chunks.Item3),
                metrics.UnitsTall,
                metrics.WorldHeight
            );

        var body = Model(parts[0]);
        var limbs = parts
            .Skip(1)
            .Select(p => (Model(p), p.Kind, CreatureHold.CellCentre(p.PivotX, p.PivotY, p.PivotS), p.Order))
            .ToList();

        Frame Draw(CreatureHold.ShooterState state, CharacterRig.HeldStyle style)
        {
            var scale = metrics.Scale * state.VisualScale;
            // The drawn facing, not the heading itself, so the sheet turns the body the way the game
            // draws it.
            var frame = new Frame { Trunk = body.Transform(CreatureHold.DrawnFacing(in state), state.VisualScale) };

            // The full pose path, exactly as the game draws it: CreatureHold.LimbMatrixFor carries
            // every part by every blending channel, so the sheet shows the creature the game draws.
            foreach (var (_, kind, pivot, order) in limbs)
                frame.Limbs.Add(
                    CreatureHold.LimbMatrixFor(pivot, kind, order, grip, state, metrics, scale, offGrip)
                );

            // Held in the grip's own hand - the same transform the game draws, here with the swing
            // state it carries.
            frame.Main = CreatureHold.HeldItemTransform(
                in grip,
                state,
                metrics,
                style,
                mainModel.WorldHeight,
                mainScale,
                mainModel.LocalPivot,
                mainModel.Scale,
                offGrip,
                mainModel.FilledHigh.Y
            );
            // The tip is the top of the filled voxels on the weapon's pivot column, carried into
            // world space by the same matrix as the mesh.
            frame.MainTip = Vector3.Transform(
                new Vector3(mainModel.LocalPivot.X, mainModel.FilledHigh.Y, mainModel.LocalPivot.Z),
                frame.Main
            );
            return frame;
        }

        var pitch = 0f;
        var raisedAt = 0f;

        // The author reads a throw by LET GO: where the weapon is when it leaves the hand - the same
        // `SpearReleased` the game gates the projectile on.
        Frame Throw(float p)
        {
            var frame = Draw(
                new CreatureHold.ShooterState(
                    Facing: 0f,
                    Scale: 1f,
                    WalkPhase: 0.7f,
                    WalkIntensity: walk,
                    Aiming: true,
                    Held: main.Archetype,
                    Pistol: false,
                    AimPitch: pitch,
                    FireRecoil: 0f,
                    ThrowProgress: p,
                    Clip: default,
                    ClipWeight: 0f,
                    ClipReplaces: false,
                    Swinging: false,
                    SwingProgress: 0f,
                    SwingStyle: SwingStyle.Stab,
                    OffHand: null,
                    ReloadProgress: 0f,
                    Weapon: null,
                    SwingTurn: 0f,
                    Cue: default,
                    AimBlend: 1f,
                    Fists: 0,
                    AllFours: 0f
                ),
                SceneRenderer.CarryStyleFor(main, aiming: true, false, p > 0f)
            );
            // Holding drives both the weapon mesh and the tip dot in DrawCell, and filters the
            // throw's path so the trail stops at release.
            frame.Holding = !ShootingPose.SpearReleased(p);
            return frame;
        }

        // With one frame the single column sits at phase 1 rather than 0, so a one-frame sheet
        // shows the end of the motion; with more, column f is f/(frames-1), e.g. 6 frames give 0,
        // 0.2, 0.4, 0.6, 0.8, 1.
        Frame ThrowAt(int f) => Throw(frames == 1 ? 1f : (float)f / (frames - 1));

        // Each column of the aim rows is one value of the aim clock, held steady at the raised pitch.
        Frame AimColumn(float clock) =>
            Draw(
                new CreatureHold.ShooterState(
                    Facing: 0f,
                    Scale: 1f,
                    WalkPhase: 0.7f,
                    WalkIntensity: walk,
                    Aiming: true,
                    Held: main.Archetype,
                    Pistol: false,
                    AimPitch: raisedAt,
                    FireRecoil: 0f,
                    ThrowProgress: 0f,
                    Clip: default,
                    ClipWeight: 0f,
                    ClipReplaces: false,
                    Swinging: false,
                    SwingProgress: 0f,
                    SwingStyle: SwingStyle.Stab,
                    OffHand: null,
                    ReloadProgress: 0f,
                    Weapon: null,
                    SwingTurn: 0f,
                    Cue: default,
                    AimBlend: clock,
                    Fists: 0,
                    AllFours: 0f
                ),
                SceneRenderer.CarryStyleFor(main, aiming: true, false)
            );

        Frame Aim(int f) => AimColumn(frames == 1 ? 1f : (float)f / (frames - 1));
        // The aim-out runs the same clock backwards: with 6 frames the columns are 1, 0.8, 0.6,
        // 0.4, 0.2, 0. With one frame it shows 0, the end of the turn back, mirroring the aim-in's
        // 1.
        Frame NearlyHere(int f) => AimColumn(frames == 1 ? 0f : 1f - (float)f / (frames - 1));

        var blocks = new List<(string Label, List<Frame> Cells, List<Frame> Path)>();

        // The returned count is not used here.
        SwingContact.BlowCount(set);

        // The throw replaces the blow rows; its path follows only the frames that still hold the weapon.
        if (throwPitch is not null)
        {
            pitch = throwPitch.Value;
            var thrown = Enumerable.Range(0, frames).Select(ThrowAt).ToList();
            blocks.Add(
                (
                    $"THE THROW AT {pitch:0.0} RAD  (THE SPEAR LEAVES AT {0.3f:0.00})",
                    thrown,
                    thrown.Where(f => f.Holding).ToList()
                )
            );
            // Zeroing run skips the blow loop below, so a throw sheet shows only the throw rows.
            run = 0;
        }

        // The aim-in and the aim-out are two different motions, so the sheet shows both, each one
        // steady pose per value of the clock.
        if (aimInPitch is not null)
        {
            raisedAt = aimInPitch.Value;
            var aimIn = Enumerable.Range(0, frames).Select(Aim).ToList();
            var aimOut = Enumerable.Range(0, frames).Select(NearlyHere).ToList();
            blocks.Add(
                (
                    $"THE AIM-IN AT {raisedAt:0.0} RAD  (THE CLOCK 0 TO 1 OVER {0.1f:0.00} S)",
                    aimIn,
                    aimIn
                )
            );

            blocks.Add(
                (
                    "THE AIM-OUT  (THE SAME TURN BACK, THE CLOCK 1 TO 0)",
                    aimOut,
                    aimOut
                )
            );
            // Same as the throw: any aim rows suppress the blow rows. If both a throw and an aim
            // pitch are given, both sets of rows are drawn and the summary line reports aim-in
            // rows.
            run = 0;
        }

        // Every blow of the author's own chain, the way a swing draws it (a.65): each blow rides the
        // entry before it at full weight. The path is a fixed play-out of 48 steps, so it is the same
        // at any count of frames drawn.
        for (var i = 0; i < run; i++)
        {
            var blow = SwingSets.BlowAt(set, i, run);
            // The first blow has no predecessor; -1 marks that, and it selects a default entry and
            // a zero entry weight in the cue below.
            var before = i == 0 ? -1 : SwingSets.BlowAt(set, i - 1, run);

            // A chained blow rides the previous blow at weight 1, which is the state a swing is in
            // once the previous blow has fully landed.
            var entry = before < 0 ? default : new BlowEntry(EntryKind.Blow, set, before, 1f, SheathSlot.None);

            Frame Held(float p)
            {
                var cue = new SwingCue(
                    true,
                    set,
                    blow,
                    entry,
                    before < 0 ? 0f : 1f,
                    default,
                    0f,
                    0f,
                    SmashPhase.None,
                    0f,
                    1f,
                    false,
                    0f,
                    run,
                    0f,
                    null,
                    null
                );

                var state = new CreatureHold.ShooterState(
                    Facing: 0f,
                    Scale: 1f,
                    WalkPhase: 0.7f,
                    WalkIntensity: walk,
                    Aiming: false,
                    Held: main.Archetype,
                    Pistol: false,
                    AimPitch: 0f,
                    FireRecoil: 0f,
                    ThrowProgress: 0f,
                    Clip: default,
                    ClipWeight: 0f,
                    ClipReplaces: false,
                    Swinging: true,
                    SwingProgress: p,
                    SwingStyle: SwingSets.ContactClass(set, blow),
                    OffHand: off?.Archetype,
                    ReloadProgress: 0f,
                    Weapon: null,
                    SwingTurn: 0f,
                    Cue: cue,
                    AimBlend: 1f,
                    Fists: 0,
                    AllFours: 0f
                );

                // The driver's own SwingTurn for the prop, whether or not it swings.
                state = state with { SwingTurn = CreatureHold.SwingTurnOf(state, grip) };

                // A spear carries its drawn weapon so the swing can aim its line the way the game does.
                if (main.Archetype == Archetype.Spear)
                    state = state with
                    {
                        Weapon = new CreatureHold.DrawnWeapon(
                            mainModel.WorldHeight,
                            mainModel.LocalPivot,
                            mainModel.Scale,
                            mainScale,
                            RangedHold.ReleaseUnits(main),
                            CreatureHold.WeaponSizeFor(print)
                        ),
                    };

                var frame = Draw(state, mainStyle);

                // All three must be present to draw a second weapon; otherwise Off and OffTip stay
                // at their defaults and hasOff in DrawCell keeps them off the sheet.
                if (off is not null && offModel is not null && offGrip is not null)
                {
                    var second = offGrip.Value;

                    frame.Off = CreatureHold.HeldItemTransform(
                        in second,
                        state,
                        metrics,
                        offStyle,
                        offModel.WorldHeight,
                        offScale,
                        offModel.LocalPivot,
                        offModel.Scale,
                        null,
                        offModel.FilledHigh.Y,
                        true
                    );
                    frame.OffTip = Vector3.Transform(
                        new Vector3(offModel.LocalPivot.X, offModel.FilledHigh.Y, offModel.LocalPivot.Z),
                        frame.Off
                    );
                }

                return frame;
            }

            var cells = Enumerable.Range(0, frames).Select(f => Held(frames == 1 ? 1f : (float)f / (frames - 1))).ToList();
            // The path is always 49 samples, k/48 from 0 to 1, independent of frames, so the drawn
            // trail has the same shape whatever column count is asked for.
            var path = Enumerable.Range(0, 49).Select(k => Held(k / 48f)).ToList();

            blocks.Add(
                (
                    $"{i + 1}. {SwingContact.BlowName(set, blow).ToUpperInvariant()}{(before < 0 ? "" : " (CHAINED)")}  {SwingSets.StrikesOf(set, blow).ToString().ToUpperInvariant()}",
                    cells,
                    path
                )
            );
        }

        var viewList = views.Select(PoseSheet.ViewFor).ToArray();

        // Scale by pixels per voxel against a DESIGN field rather than per-block, so every cell of
        // a row reads at the same size and the frame-to-frame motion is not hidden by each block
        // being fitted separately.
        var ppv = 40f * px;
        // The label band grows with px but never shrinks below 24 pixels, e.g. px 2 gives 24 * 1.8
        // = 43.
        var label = (int)(24f * Math.Max(1f, px * 0.9f));
        // Metres each way the horizontal axes need from the centre voxel - ample for the reaches
        // this sheet draws.
        var reach = 2f;

        // Path frames are fitted along with the cells, so every box is large enough for the whole
        // trail as well as the shown poses.
        var allFrames = blocks.SelectMany(r => r.Cells.Concat(r.Path)).ToList();

        // Each view gets its own extent, fitted over every frame the sheet draws.
        var box = new (float U0, float V1, int Width, int Height)[viewList.Length];

        for (var v = 0; v < viewList.Length; v++)
        {
            float u0 = float.MaxValue,
                u1 = float.MinValue,
                v0 = float.MaxValue,
                v1 = float.MinValue;

            void Fit(Vector3 p)
            {
                var u = viewList[v].U(p);
                var w = viewList[v].V(p);
                u0 = MathF.Min(u0, u);
                u1 = MathF.Max(u1, u);
                v0 = MathF.Min(v0, w);
                v1 = MathF.Max(v1, w);
            }

            // A fixed span about the centre, so no design metric feeds this.
            foreach (var d in new[]
            {
                new Vector3(-0.6f, 0f, -0.6f),
                new Vector3(0.6f, 0f, 0.6f),
                Vector3.Zero,
            })
                Fit(d * reach);

            void FitMesh(VoxelModel.Baked mesh, Matrix4x4 m)
            {
                if (!mesh.Any)
                    return;
                // Each bit of k picks Low or High on one axis, so k from 0 to 7 visits all eight
                // corners of the mesh's bounding box.
                for (var k = 0; k < 8; k++)
                    Fit(
                        Vector3.Transform(
                            new Vector3(
                                (k & 1) == 0 ? mesh.Low.X : mesh.High.X,
                                (k & 2) == 0 ? mesh.Low.Y : mesh.High.Y,
                                (k & 4) == 0 ? mesh.Low.Z : mesh.High.Z
                            ),
                            m
                        )
                    );
            }

            foreach (var f in allFrames)
            {
                FitMesh(body.Mesh, f.Trunk);
                for (var k = 0; k < limbs.Count; k++)
                    FitMesh(limbs[k].Item1.Mesh, f.Limbs[k]);
                FitMesh(mainModel.Mesh, f.Main);
                Fit(f.MainTip);
                if (off is not null && offModel is not null)
                {
                    FitMesh(offModel.Mesh, f.Off);
                    Fit(f.OffTip);
                }
            }

            // With reach 2 this pads 0.28 m on every side of the fitted extent.
            var pad = 0.14f * reach;
            u0 -= pad;
            u1 += pad;
            v0 -= pad;
            v1 += pad;

            // Width and height are rounded up to whole pixels at ppv pixels per metre; the height
            // also reserves the label band above the drawing.
            box[v] = (u0, v1, (int)MathF.Ceiling((u1 - u0) * ppv), (int)MathF.Ceiling((v1 - v0) * ppv) + label);
        }

        // This is the most columns any block holds; every block here has exactly frames cells, so
        // it equals frames.
        var rows = blocks.Max(r => r.Cells.Count);

        var title2 = ("CREATURE SHEET  " + title).ToUpperInvariant();
        // Columns are laid out at the widest view's width plus a 3-pixel gap, with 12 pixels of
        // margin and no trailing gap.
        var width = 12 + rows * (box.Max(c => c.Width) + 3) - 3;
        // The sheet is at least wide enough for the title, the colour key after it and some spare
        // room, even with few or narrow columns.
        width = Math.Max(width, 12 + SoftRaster.TextWidth(title2, 1) + 16 + 360);

        const int headerBand = 20;
        var height = headerBand;

        // Each block draws one strip per view: a 22-pixel header, the cell height, then a 6-pixel
        // gap.
        foreach (var block in blocks)
            foreach (var b in box)
                height += 22 + b.Height + 6;

        height += 6;

        var raster = new SoftRaster(width, height);
        raster.Fill(Paper);
        raster.Text(6, 6, title2, 1, Ink);
        var keyLabels = new (string Text, Vector3 Tint)[]
        {
            ("WEAPON ARM", MainArmTint),
            ("OTHER ARM", OffArmTint),
            ("LEGS", LegTint),
            ("WEAPON", MainWeaponTint),
            ("SECOND WEAPON", OffWeaponTint),
        };
        var key = 6 + SoftRaster.TextWidth(title2, 1) + 16;
        foreach (var (text, tint) in keyLabels)
        {
            raster.Text(key, 6, text, 1, tint);
            key += SoftRaster.TextWidth(text, 1) + 12;
        }

        var y = headerBand;

        foreach (var (label2, cells, path) in blocks)
        {
            for (var v = 0; v < viewList.Length; v++)
            {
                var (u0, v1, bw, bh) = box[v];
                var view = viewList[v];

                // Header text and bars span the full width, so any clip left by a previous cell is
                // cleared first.
                raster.ClipAll();
                raster.Rect(6, y, width - 6, y + 22 - 2, new Vector3(0.20f, 0.22f, 0.27f));
                raster.Text(10, y + 4, $"{label2}   {view.Name.ToUpperInvariant()}", 2, Ink);

                var cy = y + 22;

                for (var i = 0; i < cells.Count; i++)
                {
                    var cx = 6 + i * (bw + 3);
                    DrawCell(
                        raster,
                        view,
                        cells[i],
                        path,
                        body,
                        limbs,
                        grip,
                        offGrip,
                        mainModel,
                        offModel,
                        off is not null && cells[i].Off != default,
                        cx,
                        cy,
                        bw,
                        bh,
                        label,
                        u0,
                        v1,
                        ppv,
                        $"{(frames == 1 ? 1f : (float)i / (frames - 1)):0.00}"
                    );
                }

                y += 22 + bh + 6;
            }
        }

        PngFile.Write(output, raster.Width, raster.Height, raster.Rgb);

        return $"{output}: {blocks.Count} {(aimInPitch is not null ? "aim-in rows" : throwPitch is not null ? "throw" : "blows")} x {frames} frames x {viewList.Length} views ({raster.Width} x {raster.Height})";
    }

    private static void DrawCell(
        SoftRaster r,
        PoseSheet.View view,
        Frame frame,
        List<Frame> path,
        VoxelModel body,
        List<(VoxelModel Model, MobPartKind Kind, Vector3 Pivot, int Order)> limbs,
        MobGrip grip,
        MobGrip? offGrip,
        VoxelModel mainModel,
        VoxelModel? offModel,
        bool hasOff,
        int x0,
        int y0,
        int w,
        int h,
        int labelBand,
        float uMin,
        float vMax,
        float ppv,
        string label
    )
    {
        // Drawing is clipped to the cell so grid lines and meshes that run past the fitted box do
        // not spill into neighbouring cells.
        r.Clip(x0, y0, x0 + w, y0 + h);
        r.Rect(x0, y0, x0 + w, y0 + h, new Vector3(0.1f, 0.11f, 0.13f), blend: true);

        // Metres between the grid lines.
        var s = 2f;

        // The ground line and its grid in every view that has a vertical axis; the others get a
        // flat grid on the ground.
        if (view.Name is "side" or "front")
        {
            // With s = 2 these lines are 1 m apart, from -8 to 8 m along the view's right axis;
            // the centre line is drawn stronger.
            for (var k = -8; k <= 8; k++)
            {
                var x = Project(view.Right * (k * 0.5f * s));
                r.Line(x.X, y0, x.X, y0 + h, Grid, k == 0 ? 0.3f : 0.12f);
            }

            // The horizontal lines run from 2 m below to 8 m above the ground; line 0 is the
            // ground itself, drawn bright.
            for (var k = -2; k <= 8; k++)
            {
                var y = Project(view.Up * (k * 0.5f * s));
                r.Line(
                    x0,
                    y.Y,
                    x0 + w,
                    y.Y,
                    k == 0 ? new Vector3(0.9f, 0.85f, 0.6f) : Grid,
                    k == 0 ? 0.85f : 0.12f
                );
            }
        }
        else
        {
            for (var k = -6; k <= 6; k++)
            {
                // In the flat views the grid covers -6 to 6 m in both ground axes, 1 m apart.
                var a = Project(new Vector3(-3f * s, 0, k * 0.5f * s));
                var b = Project(new Vector3(3f * s, 0, k * 0.5f * s));
                r.Line(a.X, a.Y, b.X, b.Y, Grid, k == 0 ? 0.3f : 0.14f);
                a = Project(new Vector3(k * 0.5f * s, 0, -3f * s));
                b = Project(new Vector3(k * 0.5f * s, 0, 3f * s));
                r.Line(a.X, a.Y, b.X, b.Y, Grid, k == 0 ? 0.3f : 0.14f);
            }
        }

        // Facing: +X from the model origin, the way the creature's own stance points.
        var o = Project(Vector3.Zero);
        var face = Project(new Vector3(0.45f * s, 0, 0));
        r.Line(o.X, o.Y, face.X, face.Y, new Vector3(0.95f, 0.35f, 0.30f), 0.9f);
        r.Disc(face.X, face.Y, 2f, new Vector3(0.95f, 0.35f, 0.30f), 0.9f);

        // The movement path: the weapon tips through the row's play-out.
        for (var i = 0; i + 1 < path.Count; i++)
        {
            var a = Project(path[i].MainTip);
            var b = Project(path[i + 1].MainTip);
            r.Line(a.X, a.Y, b.X, b.Y, MainTipDot, 0.4f);
            if (hasOff)
            {
                a = Project(path[i].OffTip);
                b = Project(path[i + 1].OffTip);
                r.Line(a.X, a.Y, b.X, b.Y, OffWeaponTint, 0.45f);
            }
        }

        // Shaded by facing against a light from the viewer's own direction.
        var lightDir = -view.Dir;

        Vector3 Block(int block) => Blocks.Palette[block];

        r.Mesh(body.Mesh, frame.Trunk, Vector3.Zero, Project, lightDir, Block, BodyTint, 0.3f);

        for (var i = 0; i < limbs.Count; i++)
        {
            var (model, kind, _, order) = limbs[i];
            var tint =
                kind == MobPartKind.Arm
                    ? (order == grip.ArmOrder ? MainArmTint : (offGrip?.ArmOrder == order ? OffArmTint : BodyTint))
                    : LegTint;
            r.Mesh(model.Mesh, frame.Limbs[i], Vector3.Zero, Project, lightDir, Block, tint, 0.5f);
        }

        // The main weapon and its tip are hidden after a throw's release; the second weapon has no
        // such gate.
        if (frame.Holding)
            r.Mesh(mainModel.Mesh, frame.Main, Vector3.Zero, Project, lightDir, Block, MainWeaponTint, 0.35f);
        if (hasOff && offModel is not null)
            r.Mesh(offModel.Mesh, frame.Off, Vector3.Zero, Project, lightDir, Block, OffWeaponTint, 0.35f);

        if (frame.Holding)
        {
            var dot = Project(frame.MainTip);
            r.Disc(dot.X, dot.Y, 2.5f, MainTipDot, 0.95f);
        }

        if (hasOff)
        {
            var dot2 = Project(frame.OffTip);
            r.Disc(dot2.X, dot2.Y, 2.5f, OffWeaponTint, 0.95f);
        }

        r.Text(x0 + 3, y0 + 3, label, 2, Ink);
        r.ClipAll();

        // Screen y grows downward, so V is measured from the top of the box; the label band's
        // half-height shifts the drawing down, and depth is passed on for the raster's mesh
        // drawing.
        Vector3 Project(Vector3 p) =>
            new(
                x0 + (view.U(p) - uMin) * ppv,
                y0 + labelBand / 2f + (vMax - view.V(p)) * ppv,
                view.Depth(p)
            );
    }
}
