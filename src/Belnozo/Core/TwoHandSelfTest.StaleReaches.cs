using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class TwoHandSelfTest
{
    // An older copy of the reaches, moved here out of TwoHandSelfTest.CarryGuard.cs: SheatheFrames and
    // WholeReach are what TwoHandSelfTest.Reaches.cs's Reaching and ReachingWithPose do against the
    // rig as it stands (the callers now use those), and SlungNearTheFloor is what .9's
    // GroundedBackCarries finds. These read members the game does not have (CharacterRig.DrawRaise,
    // RigMatrices.Blade, CharacterState.Engaged, Slots, BodyPose), so this piece stays out of the build.

    /// <summary>
    /// The frames a reach passes: how far the body has moved and how far the blade turns
    /// between samples.
    /// </summary>
    private static IEnumerable<ReachFrame> SheatheFrames(Kit kit, bool drawing, float walk, float phase,
        Func<int, SwingCue>? cue = null, int perFrame = 1)
    {
        CharacterState state = StateOf(kit, cue,
            drawing ? CharacterRig.DrawRaise : CharacterRig.SheatheRaise, walk: walk, phase: phase);
        List<(Vector3 pos, Matrix4x4 blade)> was = new();

        // Three steps per chain link times perFrame, plus 8 spare, is the most frames a reach may
        // take; the loop normally ends early on done.
        for (int i = 0; i <= SwingSets.ChainLength(kit.Set, CombatTuning.Current) * 3 * perFrame + 8; i++)
        {
            CharacterRig.RigMatrices m = Draw(kit, state);
            was.Add((m.Position, m.Blade ?? Matrix4x4.Identity));
            int over = i / perFrame;
            // A draw is done once three steps per engagement have passed; a put-away is done when
            // the engagement reaches T 1.
            bool done = drawing ? over / 3 >= state.Engagements : state.Engaged is { T: >= 1f };
            if (done) break;
            // float.Epsilon, not zero, stands in for no engagement so the next state sees a start
            // just above nothing.
            float previous = state.Engaged?.T ?? float.Epsilon;
            state = StateOf(kit, cue, state.Sheathe.T, drawing, over / (float)SwingSets.ChainLength(kit.Set, CombatTuning.Current),
                walk, phase, walk <= 0f && state.Engaged is { T: > 0f } ? previous * 0.99f : previous,
                wasEngaged: state.Engaged is { T: > 0f });
        }

        for (int i = 0; i < was.Count; i++)
        {
            // Positions are scaled by Rig.Scale and halved to give world units, the same
            // conversion used for the blade's clearance.
            float distance = (was[i].pos - was[0].pos).Length() * Rig.Scale / 2f;
            float angle = i == 0 ? 0f : TurnOf(was[i - 1].blade, was[i].blade);
            float prev = i == 0 ? 0f : (was[i].pos - was[i - 1].pos).Length() * Rig.Scale / 2f;
            float next = i + 1 < was.Count ? TurnOf(was[i].blade, was[i + 1].blade) : 0f;
            // t runs 0 to 1 over the recorded frames; Math.Max guards the division when only one
            // frame was recorded.
            yield return new ReachFrame(i / (float)Math.Max(1, was.Count - 1), distance, angle,
                prev, next);
        }
    }

    /// <summary>
    /// The whole reach, one pose every <paramref name="perFrame"/> frames.
    /// </summary>
    private static IEnumerable<(float t, Matrix4x4 blade, Vector3 position, bool engaged, float? nearest,
        CharacterRig.RigMatrices body)>
        WholeReach(Kit kit, bool drawing, float walk, float phase, int perFrame)
    {
        CharacterState state = StateOf(kit, i => LeadCue(kit.Set, 0,
            (i * perFrame + 1) / 60f),
            drawing ? CharacterRig.DrawRaise : CharacterRig.SheatheRaise, drawing, 0f, walk, phase, 1f);
        int ends = drawing ? SwingSets.ChainLength(kit.Set, CombatTuning.Current) * 3 : 0;
        // A put-away has no fixed length, so it runs up to 12 frames until the engagement reaches
        // T 1.
        for (int i = 0; i <= ends * perFrame + 12; i++)
        {
            CharacterRig.RigMatrices m = Draw(kit, state);
            int over = i / perFrame;
            bool done = drawing ? over >= ends : state.Engaged is { T: >= 1f };
            // An absent engagement reports T as 1.
            yield return (state.Engaged?.T ?? 1f, m.Blade ?? Matrix4x4.Identity, m.Position,
                state.Engaged is not null, state.Engaged?.Nearest, m);
            if (done) break;
            float previous = state.Engaged?.T ?? float.Epsilon;
            state = StateOf(kit, i => LeadCue(kit.Set, 0, (i * perFrame + 1) / 60f),
                state.Sheathe.T, drawing, over / (float)SwingSets.ChainLength(kit.Set, CombatTuning.Current),
                walk, phase, previous: previous, wasEngaged: state.Engaged is { T: > 0f });
        }
    }

    private static IEnumerable<Kit> SlungNearTheFloor()
    {
        foreach (Kit kit in TwoHanders())
        {
            // Weapons with nothing in the primary slot are yielded unchanged. The pose is set on
            // the kit's own equipment, so it holds for whatever uses the kit afterwards.
            if (kit.Equipment[Slots.Primary] is { } primary)
                primary.Pose = BodyPose.Sling;
            yield return kit;
        }
    }
}
