/*
 * Draws what the player holds or carries on the back, and then the frame's transient effects in a
 * batched effects pass. DrawHeldItem goes through tools, armour previews, shields, tackle, deeds
 * and weapons in order, and draws only the first that applies. For a weapon it builds a hand
 * matrix and, while a draw or sheathe is under way, blends it toward the sheath matrix. The weapon
 * pass also records blade samples into `_trail` and `_trailLeft`. RenderFx ages those two trails
 * and draws them inside one `_fx` Begin/End batch, together with tracers, scorch marks, particles,
 * projectiles, chains, boat water and flames. A second batch draws `ExtraGlows` with fog switched
 * off. `GroundQuads` and `ExtraGlows` are cleared right after they are drawn, so each entry shows
 * for a single call.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer : IDisposable
{
    /// <summary>
    /// Returns the swung definition while `IsSwinging` holds, otherwise `Wielded`. The result can
    /// be null, and callers pattern-match it before use.
    /// </summary>
    public static ItemDefinition ShownWeapon(Player player)
    {
        // Mid swing it is the arm that was swung, so a rest hand showing its dual can never flip the
        // pose that is being thrown.
        if (player.IsSwinging)
        {
            return player.SwingWeapon;
        }

        return player.Wielded;
    }

    /// <summary>
    /// Every draw call below passes this point as `at`, which DrawWithMatrix takes on top of the
    /// item matrix, so the matrices stay relative to the character position.
    /// </summary>
    public static Vector3 HeldOrigin(Player player)
    {
        // The one reach measure every body feature reads: the hand, its world carry hold, and the shield
        // planted beside it all leave from this point, and the wielder's own swing already turned about it.
        return CharacterState.Of(player).Position;
    }

    private void DrawStowedWeapon(CharacterState state, Equipment equipment, Vector3 at)
    {
        // Nothing is drawn unless the character is stowed and the main hand is filled. An empty
        // main hand gives no stowed model even when stowed.
        if (!state.Stowed || equipment.MainHand is not { } item)
        {
            return;
        }

        // A shield rides the spine lengthways on its back edge rather than the held model's long
        // stow pose, which would jut the front bar clean over the wearer's head, and a planked one
        // shoulders forward, the stowing twin of the held carry.
        if (Shields.IsShield(item))
        {
            DrawShield(state, item, equipment, at);
            return;
        }

        // The definition from `DualPairs.Drawn` feeds the model, palette, scale and sheath choices
        // below, so all of them describe the same drawn item.
        var drawn = DualPairs.Drawn(item);
        // Not bundled?! Skip.
        if (ResolveItemModel(drawn) is not { } model)
        {
            return;
        }

        // A forged shape is drawn with a null palette, and any other item with its definition's
        // Visual. The palette is reset to null at the end, so the following draws start from a
        // null palette.
        UsePalette(HasForgedShape(drawn) ? null : drawn.Visual);
        // The scale, sheath slot, raised-top flag, armour offset and turn flag all come from the
        // drawn archetype and the current sheath, so two archetypes in the same slot can still sit
        // differently.
        Matrix4x4 sheathed = _player.SheathedItemTransform(
            model,
            state,
            RangedHold.ItemScaleFor(drawn),
            state.Sheath,
            Sheaths.TopRaised(drawn.Archetype, state.Sheath),
            // The draw scabbard rides on top.
            SheathHold.ArmourBehind(equipment, Player.Height),
            Sheaths.Turned(drawn.Archetype, state.Sheath));
        model.DrawWithMatrix(_shader, at, sheathed);

        // On the back, a pair rides as two blades raking across the wearer's body: the bar through the trunk and the
        // off one alongside. A single blade folds back alone.
        if (Shields.ShieldOf(item) is { } st)
        {
            DrawShield(state, st, equipment, at);
            return;
        }

        // The pair's left definition gets its own model, palette and off-side sheath transform. If
        // it has no resolvable model, only the main half shows.
        if (item.Pair is { } pair)
        {
            var offDrawn = pair.Left;
            if (ResolveItemModel(offDrawn) is { } offModel)
            {
                UsePalette(HasForgedShape(offDrawn) ? null : offDrawn.Visual);
                Matrix4x4 offSheathed = _player.OffSheathedItemTransform(
                    offModel,
                    state,
                    RangedHold.ItemScaleFor(offDrawn),
                    state.Sheath,
                    Sheaths.TopRaised(offDrawn.Archetype, state.Sheath),
                    // The draw scabbard rides on top.
                    SheathHold.ArmourBehind(equipment, Player.Height),
                    Sheaths.Turned(offDrawn.Archetype, state.Sheath));
                offModel.DrawWithMatrix(_shader, at, offSheathed);
            }
        }

        UsePalette(null);
    }

    /// <summary>
    /// The branches form a priority chain: the first of tool, armour preview, unstowed shield,
    /// tackle, deed and weapon that applies is drawn, and the method returns before the rest.
    /// </summary>
    private void DrawHeldItem(Player player)
    {
        Vector3 at = HeldOrigin(player);
        // RodTip is cleared on every call, so it keeps nothing from an earlier frame unless a
        // later step of this call sets it again.
        RodTip = null;
        if (player.HeldTool is { } tool)
        {
            // The drafting pencil is matched by id first, then a hammer archetype gets the smith
            // hammer. Every other tool falls through to the hand saw model.
            var toolModel = tool.Id == "tool_drafting_pencil" ? _draftingPencil : tool.Archetype == Archetype.Hammer ? _smithHammer : _handSaw;
            UsePalette(tool.Visual);
            Matrix4x4 toolMatrix = _player.HeldItemTransform(toolModel, player, holdingItem: true, ToolScale, CharacterRig.HeldStyle.Standard);
            toolModel.DrawWithMatrix(_shader, at, toolMatrix);
            return;
        }

        if (player.HeldArmourPreview is { } previewed)
        {
            // A preview with no resolvable model still shows, using the generic held armour model.
            VoxelModel worn = ResolveItemModel(previewed) ?? _armourHeld;
            UsePalette(HasForgedShape(previewed) ? null : previewed.Visual);
            Matrix4x4 armourMatrix = _player.HeldItemTransform(worn, player, holdingItem: true, SerpentGlow, CharacterRig.HeldStyle.Standard);
            worn.DrawWithMatrix(_shader, at, armourMatrix);
            return;
        }

        if (Shields.IsShield(player.Wielded) && !player.WeaponStowed)
        {
            DrawShield(CharacterState.Of(player), player.Wielded, player.Equipment, at);
            return;
        }

        if (DrawTackleInHand(player, at))
        {
            return;
        }

        if (DrawDeedInHand(player, at))
        {
            return;
        }

        // ShowsWeapon and a non-null ShownWeapon are both required, so a hidden or empty hand
        // draws nothing past this point.
        if (!ShowsWeapon(player))
        {
            return;
        }

        if (ShownWeapon(player) is not { } item)
        {
            return;
        }

        // Each half draws at its own length: the model is pivoted at its own origin, so shrinking it holds that one's pommel level where the full blade's
        // was, and each blade reads as the weapon in its hand rather than the whole pair at once.
        var drawn = DualPairs.Drawn(item);
        if (ResolveItemModel(drawn) is not { } model)
        {
            return;
        }
        UsePalette(HasForgedShape(drawn) ? null : drawn.Visual);
        float itemScale = RangedHold.ItemScaleFor(drawn);
        // The carry style depends on the drawn item and on whether the player is aiming, reloading
        // or has begun a throw (`ThrowProgress` above zero).
        CharacterRig.HeldStyle heldStyle = CarryStyleFor(
            drawn,
            player.IsAiming,
            player.IsReloading,
            player.ThrowProgress > 0f);
        Matrix4x4 matrix = _player.HeldItemTransform(
            model,
            player,
            holdingItem: true,
            itemScale,
            heldStyle);
        // Every archetype carries the trunk plant now, the quarterstaff mip
        // included; each glides back to the hand once the draw lands.
        if (WeaponGlide(player) is { } glideWeight)
        {
            var state = CharacterState.Of(player);
            Matrix4x4 sheathed = _player.SheathedItemTransform(
                    model,
                    state,
                    itemScale,
                    state.Sheath,
                    Sheaths.TopRaised(drawn.Archetype, state.Sheath),
                    // A ranged draw straps over the armour; the melee scabbard rides on top.
                    SheathHold.ArmourBehind(player.Equipment, Player.Height),
                    Sheaths.Turned(drawn.Archetype, state.Sheath));
            matrix = SheathHold.Route(
                    matrix,
                    sheathed,
                    CharacterRig.ButtPointOf(model.Frame),
                    glideWeight,
                    state.Sheath,
                    CharacterRig.TrunkTransform(state, CharacterRig.PoseFor(state, true), _player.HipHeight),
                    model.Frame,
                    Archetypes.IsRanged(drawn.Archetype));
        }

        model.DrawWithMatrix(_shader, at, matrix);
        // The nocked arrow rides the bow until the draw settles and the loose throws it: one model, two scales, never both at once.
        if (heldStyle == CharacterRig.HeldStyle.BowAim && player.FireRecoil <= 0.35f
            && player.Inventory.AmmoCount(AmmoKind.Arrow) > 0)
        {
            UsePalette(null);
            Matrix4x4 nocked = _player.HeldItemTransform(
                _arrowFlight, player, holdingItem: true, 1f, CharacterRig.HeldStyle.ArrowNocked);
            _arrowFlight.DrawWithMatrix(_shader, at, nocked);
        }

        // The pommel-to-tip blur tail, coloured from this weapon's own
        // tone. The hand that keeps the swing throws it too: a dual's off
        // swing paints its blade alongside.
        SwingCue heldCue = player.Cue;
        // The flags decide which hands may lay trail samples this frame. `Right` gates the main
        // blade here, and `Left` gates the off blade passed down below. Both also need TrailGate
        // to be open at the current swing progress.
        BladeStrikes trails = TrailBlades(in heldCue, DualPairs.IsBladePair(item));
        heldCue = player.Cue;
        if (TrailGate(in heldCue, player.SwingProgress) && trails.HasFlag(BladeStrikes.Right))
        {
            AddTrail(_trail, model, itemScale, heldStyle, matrix, at, drawn);
        }

        // The off hand carries a shield when one is rigged, else a blade held dual alongside the grip. The off blade paints only while the left hand carries the cue.
        if (Shields.ShieldOf(item) is { } shield)
        {
            DrawShield(CharacterState.Of(player), shield, player.Equipment, at);
            return;
        }

        if (item.Pair is { } pair)
        {
            ItemDefinition left = pair.Left;
            SwingCue cuePass = player.Cue;
            DrawOffHandBlade(player, left, at, TrailGate(in cuePass, player.SwingProgress) && trails.HasFlag(BladeStrikes.Left));
        }
    }

    /// <summary>
    /// For example, a single weapon gives `Right`, any smash phase on a pair gives `Both`, and an
    /// idle cue or a non-dual set gives `Right`. Only an active dual set defers to the set and blow
    /// for the split.
    /// </summary>
    public static BladeStrikes TrailBlades(in SwingCue cue, bool pair)
    {
        if (!pair)
        {
            return BladeStrikes.Right;
        }

        // Smashing lays both blades over the wood, so both paint the swing and the damage tie covers them.
        if (cue.Smash != SmashPhase.None)
        {
            return BladeStrikes.Both;
        }

        if (!cue.Active || !SwingSets.Dual(cue.Set))
        {
            return BladeStrikes.Right;
        }

        return SwingSets.StrikesOf(cue.Set, cue.Blow);
    }

    /// <summary>
    /// The grip offset is divided by model scale times length to turn it into model rows above
    /// FilledLow. TrailSpan then places the base a few rows above the grip. Base and tip lie on the
    /// pivot's X and Z and are moved to world space by the same matrix the model is drawn with,
    /// plus `at`, so the trail follows the drawn blade. The colour comes from the blade's primary
    /// Visual colour.
    /// </summary>
    private static void AddTrail(
        SwingTrail trail,
        VoxelModel model,
        float length,
        CharacterRig.HeldStyle style,
        Matrix4x4 transform,
        Vector3 at,
        ItemDefinition blade)
    {
        // Baseline hand row back through its own scale and forward through the pose: the grip the
        // arc sweeps from is whatever each hold puts there, never a guess.
        float scale = model.Scale * length;
        float handRow = model.FilledLow.Y + CharacterRig.GripOffset(style, model.Frame, length) / scale;
        (float lowRow, float highRow) = TrailSpan(model.FilledLow.Y, model.FilledHigh.Y, handRow);
        Vector3 pivot = VoxelModel.Pivot;
        var localBase = new Vector3(pivot.X, lowRow, pivot.Z);
        var localTip = new Vector3(pivot.X, highRow, pivot.Z);
        Vector3 basePos = Vector3.Transform(localBase, transform) + at;
        Vector3 tipPos = Vector3.Transform(localTip, transform) + at;
        trail.Add(basePos, tipPos, ParseHex(blade.Visual.Primary));
    }

    /// <summary>
    /// The off blade takes its rest pose from the character state. It follows the same glide
    /// routing as the main hand, but is always routed as melee, and lays trail samples only when
    /// the caller opened its gate.
    /// </summary>
    private void DrawOffHandBlade(Player player, ItemDefinition left, Vector3 at, bool trailOpen)
    {
        if (ResolveItemModel(left) is not { } offModel)
        {
            return;
        }

        UsePalette(HasForgedShape(left) ? null : left.Visual);
        CharacterState state = CharacterState.Of(player);
        float offScale = RangedHold.ItemScaleFor(left);
        // The pose style is passed on to AddTrail as well, so the grip row of the trail matches
        // the pose that was drawn.
        CharacterRig.HeldStyle offHeldStyle = CharacterRig.PairRestStyle(in state);
        Matrix4x4 offMatrix = _player.OffHandItemTransform(
                offModel,
                state,
                offScale,
                offHeldStyle);
        // The draw stroke carries the off hand too.
        if (WeaponGlide(player) is { } offGlide)
        {
            Matrix4x4 offSheathed = _player.OffSheathedItemTransform(
                    offModel,
                    state,
                    offScale,
                    state.Sheath,
                    Sheaths.TopRaised(left.Archetype, state.Sheath),
                    SheathHold.ArmourBehind(player.Equipment, Player.Height),
                    Sheaths.Turned(left.Archetype, state.Sheath));
            offMatrix = SheathHold.Route(
                    offMatrix,
                    offSheathed,
                    CharacterRig.ButtPointOf(offModel.Frame),
                    offGlide,
                    state.Sheath,
                    CharacterRig.TrunkTransform(state, CharacterRig.PoseFor(state, true), _player.HipHeight),
                    offModel.Frame,
                    false);
        }

        offModel.DrawWithMatrix(_shader, at, offMatrix);
        if (trailOpen)
        {
            AddTrail(_trailLeft, offModel, offScale, offHeldStyle, offMatrix, at, left);
        }
    }

    /// <summary>
    /// While sheathing, the weight comes from sheathe progress and direction. Otherwise a weight is
    /// given only while a draw glide exists. Null tells callers to skip routing and draw in the
    /// hand.
    /// </summary>
    public static float? WeaponGlide(Player player)
    {
        if (player.Sheathing)
        {
            return SheathHold.Glide(player.SheatheProgress, player.Sheathed);
        }

        // No sweep, no glide: the weapon rests in shoulder settle.
        if (player.DrawGlide is null)
        {
            return null;
        }

        return player.DrawGlideShare;
    }

    public static bool TrailGate(in SwingCue cue, float progress)
    {
        return SwingContact.TrailOpen(in cue, progress);
    }

    /// <summary>
    /// High is raised to at least one row above low, so the clamp bounds are never inverted.
    /// Example: low 0, high 10 and hand 2 give (5, 10). Low 4, high 4 and any hand give (4, 5),
    /// which still leaves one row of trail.
    /// </summary>
    public static (float low, float high) TrailSpan(float lowRow, float highRow, float handRow)
    {
        float high = MathF.Max(highRow, lowRow + 1f);
        const float rowsAboveTie = 3f;
        return (Math.Clamp(handRow + rowsAboveTie, lowRow, high - 1f), high);
    }

    public void RenderFx(float dt, Camera camera, EntityManager entities, VoxelWorld world, float time, Player? player = null, IReadOnlyList<Vehicle>? vehicles = null, Vector2 windMetresPerSecond = default, bool indoors = false)
    {
        CombatConfig tuning = CombatTuning.Current;
        // Both trails age before drawing, so samples older than TrailSeconds can drop out before
        // their quads are emitted.
        _trail.Age(dt, tuning.TrailSeconds);
        _trailLeft.Age(dt, tuning.TrailSeconds);
        _fx.Begin();
        // One arc per blade: the right hand's tail, and while the off blade is mid swing the left
        // hand's own. Each fades by its own head's age, so the two batches blend as they always did.
        foreach (SwingTrail arc in new[] { _trail, _trailLeft })
        {
            foreach ((SwingTrail.Sample head, SwingTrail.Sample prev) in arc.Quads())
            {
                // Older edges fade out, so the tail reads as a brush of light decaying behind the blade.
                float life = 1f - (head.Age + prev.Age) * 0.5f / MathF.Max(0.01f, tuning.TrailSeconds);
                _fx.Quad(head.Base, head.Tip, prev.Tip, prev.Base, new Vector4(head.Colour, tuning.TrailAlpha * life));
            }
        }

        // A loosed spear rides its own arc in the world, so the throw shows a trajectory like every other projectile.
        if (player is { IsAiming: true, Equipment.MainHand.Archetype: Archetype.Spear, ThrowTimer: <= 0f } thrower)
        {
            // Flooring maps negative coordinates to the block below (-0.2 becomes -1), where a
            // plain cast would give 0.
            bool IsSolid(Vector3 point) =>
                Blocks.IsSolid(world.GetBlock((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y), (int)MathF.Floor(point.Z)));

            Vector3 from = thrower.VisualFeet + new Vector3(0f, Player.Height * FarmGhostWash, 0f);
            Vector3 lookAt = camera.PointAtNdc(0f, 0f, WorldScale.ToVoxels(45f));
            SpearThrow.Launch launch = SpearThrow.Plan(from, SpearCentreWorld(thrower, 0.3f), lookAt, IsSolid);
            Vector3 pos = launch.Origin;
            Vector3 velocity = launch.Direction * WorldScale.ToVoxels(26f);
            const int maxSteps = 300;
            const float stepSeconds = 1f / 60f;
            // The simulation uses at most 300 steps of 1/60 s, about five seconds of flight.
            // Gravity is applied to the velocity before the position moves in each step.
            for (int step = 0; step < maxSteps; step++)
            {
                Vector3 previous = pos;
                velocity.Y -= EntityManager.SpearGravity * stepSeconds;
                pos += velocity * stepSeconds;
                if (IsSolid(pos))
                {
                    // A hit is marked at the last point that was not solid, so the marker sits in
                    // front of the surface rather than inside it.
                    _fx.Cube(previous, WorldScale.ToVoxels(0.2f), new Vector4(1f, 1f, 1f, 0.95f));
                    _fx.Cube(previous, WorldScale.ToVoxels(0.36f), new Vector4(1f, 0.95f, 0.6f, 0.35f));
                    break;
                }

                if (step % 2 == 0)
                {
                    // Dots are drawn on even steps only. Their alpha falls linearly with the step
                    // count, and at step 190 it is half the starting alpha.
                    float fade = DecalXRayAlpha * (1f - step / 380f);
                    _fx.Cube(pos, WorldScale.ToVoxels(0.09f), new Vector4(1f, 1f, 1f, fade));
                }
            }
        }

        foreach (var t in entities.Tracers)
        {
            // Alpha holds at 0.42 for the first second, then falls linearly to zero at age 2.
            // Faded and zero-length tracers are skipped.
            float fade = t.Age < 1f ? 0.42f : 0.42f * (2f - t.Age);
            if (fade <= 0.01f)
            {
                continue;
            }

            Vector3 axis = t.To - t.From;
            if (axis.LengthSquared() < 0.0001f)
            {
                continue;
            }

            // A quad across the line of sight, so the streak keeps its width from any angle.
            Vector3 toCamera = camera.Position - t.From;
            // The cross product is perpendicular to both the tracer and the camera ray. When the
            // camera looks straight along the tracer it is near zero, and UnitY stands in.
            Vector3 side = Vector3.Cross(axis, toCamera);
            if (side.LengthSquared() < 0.0001f)
            {
                side = Vector3.UnitY;
            }

            side = Vector3.Normalize(side) * WorldScale.ToVoxels(0.028f);
            var flash = new Vector4(0.82f, 0.82f, DecalXRayAlpha, fade);
            _fx.Quad(t.From - side, t.From + side, t.To + side, t.To - side, flash);
        }

        foreach (var mark in entities.Marks)
        {
            // Alpha falls with the remaining life raised to the power 1.5, so a mark dims quickly
            // near its end. Seeding the generator with the mark's seed draws the same branching on
            // every frame.
            float life = 1f - mark.Age / MathF.Max(0.01f, mark.Lifetime);
            var glow = new Vector4(0.12f, 0.1f, 0.09f, SerpentGlow * MathF.Pow(MathF.Max(0f, life), 1.5f));
            var rng = new Random(mark.Seed);
            // A mark with a direction is drawn as a strip along that direction, and one without as
            // a radial burst around its centre.
            if (mark.Along.LengthSquared() > 0.000001f)
            {
                // A strip: branches down its centre line, each with sub-spokes on alternate turns.
                Vector3 forward = Vector3.Normalize(mark.Along);
                // This is the direction rotated a quarter turn in the XZ plane, a horizontal
                // sideways axis for the jitter.
                var across = new Vector3(-forward.Z, 0f, forward.X);
                // There are at least two turns. For example, a strip three spacings long gets
                // three nodes, at one third, two thirds and the full length, and each spoke runs
                // from the previous node with a 1.15 overshoot.
                int turns = Math.Max(2, (int)MathF.Ceiling(mark.Length / WorldScale.ToVoxels(1.1f)));
                float beamRadius = mark.Radius * 0.5f;
                var spine = mark.Centre;
                for (int step = 1; step <= turns; step++)
                {
                    // Each turn angles off the spine by a few voxels so the heat reads uneven, not ruled.
                    float lateral = ((float)rng.NextDouble() - 0.5f) * mark.Radius * DecalXRayAlpha;
                    var node = mark.Centre + (forward * (mark.Length * step / turns)) + (across * lateral);
                    Vector3 toward = node - spine;
                    float angle = MathF.Atan2(toward.Z, toward.X);
                    Spoke(spine, angle, toward.Length() * 1.15f, glow, beamRadius, 1f);
                    if (step % 2 == 0)
                    {
                        float forkAngle = angle + (rng.Next(2) == 0 ? SerpentGlow : -0.85f);
                        float forkLength = mark.Radius * (1.1f + ((float)rng.NextDouble() * 1.5f));
                        Spoke(node, forkAngle, forkLength, glow, beamRadius * 0.55f, 0.3f);
                        Vector3 tip = node + new Vector3(MathF.Cos(forkAngle), 0f, MathF.Sin(forkAngle)) * forkLength * 0.6f;
                        Spoke(tip, forkAngle + (rng.Next(2) == 0 ? ToolScale : -0.7f), forkLength * LootFire, glow, beamRadius * 0.3f, 0.3f);
                    }

                    spine = node;
                }
            }
            else
            {
                // Six to nine spokes are spread evenly around the circle with up to ±0.3 rad of
                // jitter, each 0.55 to 1.0 of the radius long, with a short fork at 60% of its
                // length.
                int spokes = 6 + rng.Next(4);
                for (int spoke = 0; spoke < spokes; spoke++)
                {
                    float angle = (spoke * MathF.Tau / spokes) + (((float)rng.NextDouble() - 0.5f) * 0.6f);
                    float length = mark.Radius * (0.55f + ((float)rng.NextDouble() * 0.45f));
                    Spoke(mark.Centre, angle, length, glow, -1f, 0.3f);
                    Vector3 forkAt = mark.Centre + (new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * length * 0.6f);
                    Spoke(forkAt, angle + (rng.Next(2) == 0 ? ToolScale : -0.7f), length * 0.35f, glow, -1f, 0.3f);
                }
            }
        }

        // Ground quads are drawn once and then cleared, so whatever fills the list has to add them
        // again for the next frame.
        foreach ((Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 inner, Vector4 innerB, Vector4 outer, Vector4 outerB) in GroundQuads)
        {
            _fx.Quad(a, b, c, d, inner, innerB, outer, outerB);
        }

        GroundQuads.Clear();
        // The callback receives the open batch, so what it adds is ended with the rest of the
        // scene effects.
        ExtraFx?.Invoke(_fx, camera);
        if (Traps is not null)
        {
            DrawTrapEffects(camera, time);
        }

        DrawLootGlow(_fx, camera);
        DrawCreatureLamps(_fx, camera, entities, world);

        foreach (var p in entities.Particles)
        {
            float lifeFraction = p.Age / MathF.Max(0.01f, p.Lifetime);
            // Particles keep full size until 60% of their life and then shrink. Alpha stays at 1
            // until half life and then falls to zero at the end, for example 0.5 at three quarters
            // of the way.
            float dim = lifeFraction > 0.6f ? 1f - ((lifeFraction - 0.6f) / LootFire) : 1f;
            // Growing orbs swell as they burn out; others keep their size.
            float size = p.Size * (1f + (p.Grow * p.Age)) * 0.5f * MathF.Max(0.05f, dim);
            _fx.Cube(p.Position, size, new Vector4(p.Colour, MathF.Min(1f, 2f - (lifeFraction * 2f))));
        }

        foreach (var ghost in entities.SpikeGhosts)
        {
            // A ghost block sits `Lift` below its cell while unraised and rises into the cell as
            // `raised` goes to 1. Ghosts that are not raised at all are skipped.
            float raised = SpikeLaw.Raised(ghost.Age, ghost.Life);
            if (raised <= 0f)
            {
                continue;
            }

            _fx.Block(
                new Vector3(ghost.X + 0.5f, ghost.Y + 0.5f - (ghost.Lift * (1f - raised)), ghost.Z + 0.5f),
                0.498f,
                new Vector4(Blocks.Palette[(int)ghost.Block], 1f));
        }

        foreach (var p in entities.Projectiles)
        {
            if (p.Kind == ProjectileKind.Boulder && p.Lumps is { } lumps)
            {
                var colour = new Vector4(Blocks.Palette[(int)p.Block], 1f);
                // The lumps rotate about X by the tumble angle and then about Y by a scaled copy
                // of it, so a boulder turns on two axes as it flies.
                var spin = Matrix4x4.CreateRotationX(p.Tumble) * Matrix4x4.CreateRotationY(p.Tumble * ToolScale);
                foreach (Vector3 lump in lumps)
                {
                    _fx.Cube(p.Position + Vector3.Transform(lump, spin), WorldScale.ToVoxels(0.19f), colour);
                }
            }
        }

        foreach (var chain in entities.Chains)
        {
            Vector3 linkRun = chain.To - chain.From;
            float linkLength = linkRun.Length();
            float linkSpacing = WorldScale.ToVoxels(0.25f);
            // The loop runs to `links` inclusive, so there are `links + 1` beads covering both
            // ends. The sag follows a sine that peaks mid chain at 8% of its length and vanishes
            // as Progress reaches 1. Bead colours alternate by parity.
            int links = Math.Max(2, (int)MathF.Ceiling(linkLength / linkSpacing));
            for (int i = 0; i <= links; i++)
            {
                float t = i / (float)links;
                float sag = MathF.Sin(MathF.PI * t) * linkLength * 0.08f * (1f - chain.Progress);
                var at = chain.From + (linkRun * t) - new Vector3(0f, sag, 0f);
                _fx.Cube(at, WorldScale.ToVoxels(0.06f), (i & 1) == 0 ? new Vector4(0.3f, 0.3f, 0.34f, 1f) : new Vector4(0.45f, 0.45f, 0.5f, 1f));
            }
        }

        if (vehicles is not null)
        {
            DrawBoatWater(vehicles, camera, time);
        }

        EmitFlames(world, camera.Position, time);

        if (vehicles is not null)
        {
            foreach (Vehicle vehicle in vehicles)
            {
                // Only ridden balloons with a resolvable rig get a burner flame.
                if (vehicle.Kind != VehicleKind.Balloon || !vehicle.Ridden)
                {
                    continue;
                }

                VehicleRig? rig = VehicleRigFor(vehicle.Machine);
                if (rig is null)
                {
                    continue;
                }

                Vector3 vent = rig.WorldPoint(
                    new Vector3((float)vehicle.Machine.VentX, (float)vehicle.Machine.VentY, (float)vehicle.Machine.VentZ),
                    vehicle.Position,
                    vehicle.Facing,
                    vehicle.Pitch,
                    0f);
                // The flame count rises with throttle, from 4 at zero throttle to 9 at full
                // throttle.
                FlameAt(vent, time, DecalXRayAlpha + (vehicle.Throttle * 0.9f), 4 + (int)(vehicle.Throttle * 5f));
            }
        }

        EmitMotes(world, camera, time, windMetresPerSecond, indoors);
        // The scene batch has to end here, before the glow batch begins, because both use the same
        // `_fx`.
        _fx.End(camera.ViewProjectionScene, false);

        if (ExtraGlows.Count > 0)
        {
            Vector3 right = camera.Right;
            // This axis is perpendicular to both camera right and camera forward, so each glow is
            // drawn in the camera's plane.
            Vector3 briefcase = Vector3.Normalize(Vector3.Cross(right, camera.Forward));
            _fx.Begin();
            foreach ((Vector3 pole, float across, Vector4 colour) in ExtraGlows)
            {
                _fx.Glow(pole, right, briefcase, across, colour, 18);
            }

            ExtraGlows.Clear();
            FogFrame gathered = FogFrame.Current;
            // Fog is switched off only for this batch and the gathered frame is put back
            // afterwards, so glows draw unfogged while later passes keep fog.
            FogFrame.Current = FogFrame.None;
            _fx.End(camera.ViewProjectionScene, false);
            FogFrame.Current = gathered;
        }

        if (HomesteadEdit is not null)
        {
            DrawHomesteadEditFx(camera);
        }
    }

    private void DrawBoatWater(IReadOnlyList<Vehicle> vehicles, Camera camera, float time)
    {
        foreach (Vehicle vehicle in vehicles)
        {
            // Only boats within WakeDrawRadius of the camera get wakes, bow waves, streaks and
            // lanterns. Squared distances avoid a square root.
            if (vehicle.Kind != VehicleKind.Boat || Vector3.DistanceSquared(vehicle.Position, camera.Position) > WakeDrawRadius * WakeDrawRadius)
            {
                continue;
            }

            // This works out to a quarter of the hull's HalfBeam.
            float hulHalf = BoatHull.Of(vehicle.Machine).HalfBeam * 0.125f * 2f;
            for (int i = 1; i < vehicle.Wake.Count; i++)
            {
                Vehicle.WakeRipple prev = vehicle.Wake[i - 1];
                Vehicle.WakeRipple current = vehicle.Wake[i];
                // Consecutive ripples more than three spacings apart are not joined, so a gap in
                // the wake stays open instead of being bridged by a long stretch.
                if (Vector3.DistanceSquared(prev.At, current.At) > Vehicle.WakeSpacing * Vehicle.WakeSpacing * 9f)
                {
                    continue;
                }

                DrawWakeStretch(prev, current, hulHalf, time, vehicle.SwellShare);
            }

            DrawBowWave(vehicle, time);

            foreach (Vehicle.WindStreak streak in vehicle.Streaks)
            {
                DrawStreak(streak, camera);
            }

            DrawLanternGlow(vehicle, camera, time);
        }
    }

    private void DrawLanternGlow(Vehicle boat, Camera camera, float time)
    {
        // Nothing is drawn in daylight (Night at or below 0.02) or on a boat without lanterns.
        if (Night <= 0.02f || boat.Machine.Lanterns.Count == 0)
        {
            return;
        }

        Vector3 right = camera.Right;
        Vector3 briefcase = Vector3.Normalize(Vector3.Cross(right, camera.Forward));
        for (int i = 0; i < boat.Machine.Lanterns.Count; i++)
        {
            Vector3 heart = VehicleRig.LanternHeart(
                boat.Machine,
                i,
                boat.LanternPoseAt(i),
                boat.DrawnPosition,
                boat.Facing,
                boat.Pitch,
                boat.Bank);
            // barely-there flicker riding the same slow breath the lamps already use: two layered sines keep it from looking like a single repeating pulse.
            float flicker = 0.84f
                + (0.1f * MathF.Sin((time * 11.3f) + (i * 2.1f)))
                + (0.06f * MathF.Sin((time * 23.7f) + i));
            // Each lantern gets two glows, a wide faint one and a smaller brighter core, both
            // scaled by Night.
            _fx.Glow(heart, right, briefcase, WorldScale.ToVoxels(DecalXRayAlpha), new Vector4(1f, FaintAlpha, 0.36f, 0.55f * Night * flicker), 14);
            _fx.Glow(heart, right, briefcase, WorldScale.ToVoxels(0.32f), new Vector4(1f, 0.9f, 0.62f, DecalXRayAlpha * Night * flicker), 14);
        }
    }

    private static Vector3 OnWater(Vector3 at, float brim, float time, float share)
    {
        Vector3 placed = at;
        // The point is lifted 0.04 above the swell surface at its XZ position.
        placed.Y = WaterSwell.SurfaceY(brim, at.X, at.Z, time, share) + 0.04f;
        return placed;
    }

    private void WaterRibbon(Vector3 from, Vector3 to, float widthFrom, float widthTo, float alphaFrom, float alphaTo, Vector4 colour, float brim, float time, float share)
    {
        // Only the horizontal run counts, so a ribbon between points at different heights still
        // lies flat. A run too short to normalise draws nothing.
        Vector3 run = to - from;
        run.Y = 0f;
        if (run.LengthSquared() < 0.000001f)
        {
            return;
        }

        run = Vector3.Normalize(run);
        var side = new Vector3(-run.Z, 0f, run.X);
        var fade = new Vector4(colour.X, colour.Y, colour.Z, 0f);
        // The centre line takes the colour's alpha scaled by alphaFrom and alphaTo, and both outer
        // edges are fully transparent, so the ribbon feathers out on each side. `widthA` and
        // `widthB` are centre points.
        Vector4 inner = fade with { W = colour.W * alphaFrom };
        Vector4 outer = fade with { W = colour.W * alphaTo };
        Vector3 widthA = OnWater(from, brim, time, share);
        Vector3 widthB = OnWater(to, brim, time, share);
        Vector3 edgeA = OnWater(from - (side * widthFrom), brim, time, share);
        Vector3 edgeB = OnWater(to - (side * widthTo), brim, time, share);
        Vector3 edgeC = OnWater(from + (side * widthFrom), brim, time, share);
        Vector3 edgeD = OnWater(to + (side * widthTo), brim, time, share);

        _fx.Quad(edgeA, edgeB, widthB, widthA, fade, fade, outer, inner);
        _fx.Quad(widthA, widthB, edgeD, edgeC, inner, outer, fade, fade);
    }

    private static float FoamHash(int seed, int salt)
    {
        // Seed and salt are mixed in integer arithmetic and reduced to 16 bits, giving a
        // repeatable value between 0 and 1 for each seed and salt.
        int unsigned = (seed * 73856093) ^ (salt * 19349663);
        int mixed = (unsigned ^ (int)((uint)unsigned >> 13)) * 1540483477;
        return (float)(((uint)((uint)mixed ^ ((uint)mixed >> 15))) & 65535) / 65535f;
    }

    private static (Vector3 At, float Reach, float Weight) ArmAt(Vehicle.WakeRipple ripple, float side, float beam)
    {
        var aft = new Vector3(MathF.Cos(ripple.Heading), 0f, MathF.Sin(ripple.Heading));
        var abeam = new Vector3(-aft.Z, 0f, aft.X);
        float distanceBehind = WorldScale.ToVoxels(ripple.Speed) * ripple.Age;
        // The sign of `side` picks the salts (1 and 3 for positive, 2 and 4 otherwise), so the two
        // arms of a ripple bend differently yet repeatably. The bend stays within ±6%.
        float seedBend = 1f + ((FoamHash(ripple.Seed, side > 0f ? 1 : 2) - 0.5f) * 0.12f);
        // The arm's offset from the ripple centre grows with how far behind the ripple lies, times
        // tan(KelvinAngle), so older ripples spread into the familiar V.
        float sternLine = ((beam * DecalXRayAlpha) + (distanceBehind * MathF.Tan(KelvinAngle))) * seedBend;
        float age = ripple.Age / MathF.Max(0.01f, ripple.Life);
        // The alpha ramps in over the first sixth of a second and then fades with age to the power
        // 1.3.
        float alpha = MathF.Pow(1f - age, 1.3f) * MathF.Min(1f, ripple.Age * 6f);
        float bend = 0.45f + (0.55f * FoamHash(ripple.Seed, side > 0f ? 3 : 4));
        // The pace is speed over 10, clamped to 0.3–1: a speed of 5 gives 0.5, and a speed of 1
        // still gives 0.3. It widens the reach and weights the arm's strength.
        float pace = Math.Clamp(ripple.Speed / 10f, 0.3f, 1f);
        float span = WorldScale.ToVoxels(0.1f + (0.3f * age)) * (DecalXRayAlpha + (LootFire * pace));
        return (ripple.At + (abeam * side * sternLine), span, alpha * bend * pace);
    }
}
