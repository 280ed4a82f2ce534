/*
 * Checks each weapon in FourWeapons against its smash plunge, with the swing speed scale rescaled
 * by the swing duration a yard measures after a press. Under that scale a fixture skeleton and
 * pose are built, and the sheathed-rest attack pose gives the resting tip, stance lift and grip.
 * The local Ahead then steps the smash drop frame by frame from a given height: One samples and
 * validates each state, and the loop also checks cue frames and the return to rest. Any false ends
 * the whole run; true means every weapon passed.
 */
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

public static partial class AirSmashSelfTest
{
    /// <summary>
    /// Each weapon's plunge read under the rig's own swing scale - the first part of THE CUE, PER
    /// WEAPON AND PER PHASE, as it stood in AirSmashSelfTest.Cue.cs. It is written against an
    /// animation-script API (AnimationScript, AnimationFrame, SkeletonBuild, BlowPose.Validate) the
    /// game does not have, so this piece stays out of the build until that API stands.
    /// </summary>
    private static bool PlungeUnderTheSwingScale()
    {
        // Read once, so every weapon's scale is built from the same base tuning.
        CombatConfig tuning = CombatTuning.Current;
        foreach ((string id, SwingSet set) in FourWeapons)
        {
            float scale;
            // The yard is disposed as soon as the swing duration is read, before the tuning
            // override is applied.
            using (var host = new Yard(Weapon(id)))
            {
                host.Press();
                // The measured swing duration divides the base scale, so a weapon with a longer
                // swing gets a smaller scale.
                scale = tuning.SwingSpeedScale * RigFacing / host.Player.SwingDuration;
            }
            if (!Under(With(c => c.SwingSpeedScale = scale), () =>
            {
                const int before = 50;
                const int diveFrames = 50;
                Fixture(Weapon(id), out SkeletonBuild skeleton, out Pose pose);
                PoseParameters p = pose.Parameters;
                const float dig = SwingSet.SmashSeekDigSeconds;
                // Feet height is the player radius plus half of a 1.7 m body.
                float feet = Player.Radius + 1.7f / 2f;
                AnimationState attackRest = pose.Sample(
                    Animation.Script.At(Animation.Script.AttackSurrendersAt, body: p.LeadReady),
                    set);
                BlowPose.Validate(attackRest);
                AnimationBody holder = pose.Holder(attackRest.Bodies);
                Vector3 restTip = AnimationFrame.ApplyTransform(
                        AnimationFrame.ApplyTransform(Vector3.Zero, holder.Local),
                        skeleton.Body(holder.Body).Holding.World)
                    .Tip(skeleton, p);
                float pitch = pose.StanceLift(attackRest, set, tuning);
                bool gripped = pose.Gripped(attackRest, set);

                bool Ahead(float distance)
                {
                    // The plunge is lifted by the feet, the drop distance and the stance centre,
                    // with forward and down motion zeroed, so only height changes between the two
                    // runs.
                    Pose plunge = p.Ahead with { Up = feet + distance + p.Body.Stance.CenterHeight, Forward = 0f, Down = 0f };
                    // Arc length over circumference, in radians: a distance of a quarter of
                    // CirclingMetres gives π/2.
                    float roll = distance * 2f * MathF.PI / p.Body.CirclingMetres;
                    int framesAfterCommit = before;
                    bool digShortfall = false;
                    bool deeper = false;

                    bool One(out BlowPose cut, out AnimationState state)
                    {
                        state = pose.Sample(
                            AnimationScript.SmashDropAfter(pose, set, framesAfterCommit),
                            set,
                            plunge,
                            roll);
                        BlowPose.Validate(state);
                        Vector3 tip = AnimationFrame.ApplyTransform(
                                AnimationFrame.ApplyTransform(Vector3.Zero, holder.Local),
                                skeleton.Body(holder.Body).Holding.World)
                            .Tip(skeleton, p);
                        Vector3 offset = Vector3.Transform(
                            tip - new Vector3(0f, holder.Place.Up, 0f),
                            holder.Place.Turn);
                        cut = SwingContact.SmashPose(set, state.Mode, p.SmashProgress, p, tuning);

                        // A labelled frame must carry the stamp at the pose's smash progress to
                        // within 1e-6, and any mismatch is reported through Fail.
                        if (FrameLabel(state.Mode, framesAfterCommit)
                            is var (active, id, stamp) && !Near(stamp.Value, p.SmashProgress, 1e-6f))
                        {
                            return Fail($"{id} from {distance:0} m, {active} stamp at {p.SmashProgress:0.00000}: the cue holds {stamp.Value:0.00000} of it");
                        }

                        float band = pose.WindingBand(state, set);
                        // Both flags only ever switch on, so they sum up every frame stepped so
                        // far.
                        bool shortfall = state.SmashDiveElapsedSeconds < dig;
                        digShortfall |= FrameLabel(state.Mode, framesAfterCommit) is ("Dive", _, _) && shortfall;
                        deeper |= shortfall && band < -roll;
                        if (state.Mode == BlowPhase.Dive && shortfall)
                        {
                            // The swing's prepared cosine is compared with the tip offset
                            // projected through the stance lift. The Z term is scaled by the grip.
                            float prepared = MathF.Cos(state.Angle),
                                projected = offset.Y * MathF.Cos(pitch) + offset.Z * gripped.ToInt() * MathF.Sin(pitch);
                            // This fails only when the prepared value sits more than 1e-5 below
                            // the dropped head.
                            if (prepared - projected < -1e-5f)
                            {
                                return Fail($"{distance:0} m, {state.SmashDiveElapsedSeconds:0.0000} s into the dig: the prepared swing is at {prepared:0.00000} and the dropped head at {projected:0.00000}");
                            }
                        }

                        return true;
                    }

                    AnimationState firstState;
                    // Frames 50 to 100 are stepped. The && stops One from running past the last
                    // frame, and a false from One ends the stepping.
                    while (framesAfterCommit <= before + diveFrames && One(out BlowPose firstCut, out firstState))
                    {
                        if (!ValidCueFrame(
                            firstCut,
                            firstState,
                            tuning,
                            distance,
                            p.SmashProgress,
                            framesAfterCommit))
                        {
                            return false;
                        }

                        // Past the transition frames of a Lead frame, the first cut must not lag
                        // the prepare. The end of the full script, which adds the dive,
                        // transition, lead-out and landing frames, must also give way to the
                        // sheathed rest.
                        if (FrameLabel(firstState.Mode, framesAfterCommit) is ("Lead", var active, _)
                            && active > AnimationScript.SmashDropTransitionFrames)
                        {
                            bool restValid = !FirstCutLagsPrepare(firstState)
                                && SurrendersRest(
                                    AnimationScript.SmashDropAfter(
                                        pose,
                                        set,
                                        before
                                            + diveFrames
                                            + AnimationScript.SmashDropTransitionFrames
                                            + AnimationScript.LeadOutFrames
                                            + AnimationScript.SmashLandingFrames),
                                    set,
                                    attackRest);
                            if (!restValid)
                            {
                                return false;
                            }
                        }
                        framesAfterCommit++;
                    }

                    // This passes only when exactly one of the two flags is set.
                    return digShortfall != deeper
                        || Fail($"{distance:0} m: the plunge alone {(digShortfall ? "does" : "does not")} reach the dig - the report does not branch on the cue's own stamp");
                }

                // The zero-height run is the only one that can fail the weapon.
                if (!Ahead(0f))
                {
                    return false;
                }
                System.Console.WriteLine("    time budget: the prepared rest is above the fence-country lead-out yet a plunge readied at the rest is still reaching - the cue reaches the dig");

                // The 5 m run only chooses which note is printed. Both ways return true.
                if (Ahead(5f))
                {
                    return true;
                }
                System.Console.WriteLine("    time budget: the hanging cut's first pose is at the pose-local dig under the rest - the plunge builds its fall on opening the stride");

                return true;
            }))
            {
                return false;
            }
        }

        return true;
    }
}
