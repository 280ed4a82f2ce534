using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Rendering;

public sealed partial class CharacterRig
{
    /// <summary>Smoothstep over 0..1: flat at both ends, 0 below and 1 above; NaN reads as 0.</summary>
    public static float Smooth01(float x)
    {
        if (!(x > 0f))
        {
            return 0f;
        }
        if (x >= 1f)
        {
            return 1f;
        }
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Whether the body can take a fighting pose at all: standing on its own feet, not riding,
    /// and not holding a ranged weapon, which aims rather than swings.
    /// </summary>
    internal static bool CanFight(in CharacterState state) =>
        state.Repose == Entities.Repose.Standing
        && state.Ride == RidePose.None
        && !(state.Held is { } held && Archetypes.IsRanged(held));

    /// <summary>
    /// The pose the hit test samples for the blow the state is throwing, or the smash it is in;
    /// null while nothing is swung. It reads the same cue, body and tuning as the player's blade
    /// (<see cref="EntityManager.PlayerBlade"/>), so the drawn blade is where the hits are.
    /// </summary>
    public static BlowPose? FightingPose(in CharacterState state, bool holdingItem)
    {
        if (!holdingItem || !CanFight(in state))
        {
            return null;
        }
        var tuning = CombatTuning.Current;
        var cue = CueOf(in state);
        if (cue.Smash != SmashPhase.None && !state.Anim.Replaces)
        {
            return SwingContact.SmashPose(cue.Set, cue.Smash, cue.SmashProgress, default(BlowPose), tuning);
        }
        if (!state.IsSwinging)
        {
            return null;
        }
        var body = new BodyContext(state.WalkIntensity, cue.Aloft, false, cue.Air);
        float entry = SwingContact.EntryChain(in cue);
        // A chained blow starts from where the blow it enters from had got to.
        var from = entry > 0f ? SwingContact.StartPose(in cue, default, default, tuning, in body) : default(BlowPose);
        return SwingContact.Sample(cue.Set, cue.Blow, state.SwingProgress, in from, entry, tuning, in body, cue.ChainLength);
    }

    /// <summary>
    /// The carry a blow starts from, as a blow pose: the weapon arm and its yaw, the waist and
    /// the grip of the body at rest.
    /// </summary>
    public static BlowPose RestPose(in CharacterState state, bool holdingItem)
    {
        var pose = AtRestPose(in state, holdingItem);
        return new BlowPose(
            pose.ArmRight, pose.ArmYaw, pose.BodyPitch, 0f, pose.WaistTwist,
            pose.WaistBend, pose.WaistSide, pose.Turn,
            0f, 0f, 0f, 0f, false, 0f, 0f, pose.Grip);
    }

    /// <summary>Whether the hands share a pair of blades, one in each.</summary>
    internal static bool PairState(in CharacterState player) => player.DualBlades;

    /// <summary>How a pair's off blade rests: an axe leans at the axe's rest, anything else hangs plain.</summary>
    internal static HeldStyle PairRestStyle(in CharacterState player) =>
        player.Held is { } held ? OneHanded(RestStyleFor(held)) : HeldStyle.Standard;

    /// <summary>A pair's swing cue rebuilt from the older swing fields: the pair's set, at the first blow of the style swung.</summary>
    internal static SwingCue LegacyDualCue(in CharacterState state)
    {
        var set = state.Held == Archetype.Axe ? SwingSet.DualAxes : SwingSet.DualDaggers;
        var table = SwingContact.Table(set);
        var style = state.SwingStyle;
        int blow = Math.Max(0, Array.FindIndex(table, b => b.Style == style));
        return new SwingCue(state.IsSwinging, set, blow, default, 0f, default, 0f, 0f, SmashPhase.None, 0f, 0f, false);
    }

    /// <summary>How far the weapon arm has gone to its sheath, eased: 0 at the carry, 1 at the sheath.</summary>
    internal static float CarryReachOf(in CharacterState player) => Smooth01(player.SheathReach);

    /// <summary>The off arm's share of a paired reach: it follows the weapon arm a little behind.</summary>
    internal static float LeftReachOf(float glide) => Smooth01((glide - 0.2f) / 0.8f);

    /// <summary>
    /// What reaching for a sheath does to the waist and the free arm, at full reach and standing:
    /// the twist, bend and side lean, and the free arm's swing. A hip sheath turns the body to the
    /// left hip and bends it over; a back sheath turns it the other way and straightens it. The
    /// stride walks some of it off.
    /// </summary>
    private static (float Twist, float Bend, float Side, float ArmLeft) SheathKeys(SheathSlot slot, float glide, float stride)
    {
        var (twist, bend, side, arm) = slot switch
        {
            SheathSlot.Hip => (0.35f, 0.15f, 0.1f, 0.2f),
            SheathSlot.Back => (-0.2f, -0.12f, 0f, 0f),
            _ => (0f, 0f, 0f, 0f),
        };
        float weight = Math.Clamp(glide, 0f, 1f) * (1f - 0.5f * Math.Clamp(MathF.Abs(stride), 0f, 1f));
        return (twist * weight, bend * weight, side * weight, arm * weight);
    }

    /// <summary>
    /// The carry angle of a two-handed weapon held in both hands, added to the weapon arm: the
    /// configured carry pitch, an axe's steeper, easing away as the arm reaches for the sheath.
    /// </summary>
    private static float TwoHandCarryOffset(in CharacterState player, CombatConfig config, float reach)
    {
        bool axe = player.Held is Archetype.Axe or Archetype.Pickaxe;
        float pitch = axe ? config.TwoHandCarryPitchAxe : config.TwoHandCarryPitch;
        return pitch * (1f - Math.Clamp(reach, 0f, 1f));
    }

    /// <summary>Whether the free hand may take hold of the weapon: no shield, nothing else and no food in it, no second blade.</summary>
    private static bool HandsFree(in CharacterState player) =>
        !ShieldState(in player) && !player.HandOther && !(player.EatProgress > 0f) && !player.DualBlades;

    /// <summary>Whether the body is smashing down from the air.</summary>
    private static bool SmashInTheAir(in CharacterState player) =>
        player.Cue.Smash != SmashPhase.None && player.Cue.Aloft;

    /// <summary>How far a shield is raised: the guard while it is held, else the raise the cue carries.</summary>
    internal static float GuardRaiseOf(in SwingCue cue) => cue.GuardHeld is null ? 0f : Math.Clamp(cue.GuardRaise, 0f, 1f);
}
