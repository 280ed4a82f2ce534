/*
 * Turns a live player and a live mob into wire records with two static builders that share no
 * state. PoseOf reads one CharacterState snapshot, fills the always-present fields, then adds
 * optional combat, riding and spin sections, each marked by its own flag. AppearedOf folds the
 * mob's booleans into MobFlags and encodes each worn item through the item database.
 */
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Online;

/// <summary>The pure builders both protocol sides share: how a player's pose and a mob's appearance are packed.</summary>
public static class PoseBuilders
{
    /// <summary>Packs this player's pose for the wire.</summary>
    public static RemotePose PoseOf(Player player, int netId)
    {
        // Every pose field comes from this single snapshot, so position, facing and swim values
        // all describe the same moment.
        CharacterState state = CharacterState.Of(player);
        SwimPose swim = state.Swim;
        // Only the base flags are set here; the optional sections below OR their own bits into
        // pose.Flags after construction.
        PoseFlags flags = PoseFlags.None;
        if (!player.IsAlive) flags |= PoseFlags.Dead;
        if (state.Stowed) flags |= PoseFlags.Stowed;
        if (player.Underground) flags |= PoseFlags.Underground;
        RemotePose pose = new()
        {
            NetId = netId,
            Position = state.Position,
            Facing = state.Facing,
            Lean = state.Lean,
            WalkPhase = state.WalkPhase,
            WalkIntensity = state.WalkIntensity,
            SprintBlend = state.SprintBlend,
            Sidestep = state.Sidestep,
            Clip = player.Animation.Clip?.Id ?? "",
            ClipTime = player.Animation.Elapsed,
            SwimLie = swim.Blend,
            SwimStroke = swim.Phase,
            SwimEffort = swim.Effort,
            Flags = flags,
        };
        // Combat data rides only while not idle, and the Fighting bit tells the reader whether the
        // Combat field holds anything.
        if (!RemoteCombat.IsIdle(in state))
        {
            pose.Flags |= PoseFlags.Fighting;
            pose.Combat = RemoteCombat.Of(in state);
        }
        // RidePose.None skips both ride fields; any other seat is sent as its byte value with the
        // Riding bit.
        if (state.Ride != RidePose.None)
        {
            pose.Flags |= PoseFlags.Riding;
            pose.RideSeat = (byte)state.Ride;
            pose.RidePitch = state.RidePitch;
        }
        AnimationClip? whirl = player.Animation.Clip;
        if (whirl?.Move == MoveKind.Whirlwind)
        {
            int turns = WhirlwindClips.TurnsOf(whirl);
            // The turn count is clamped to a byte, so 300 turns goes out as 255; zero turns sends
            // no Spinning bit at all.
            if (turns > 0) { pose.Flags |= PoseFlags.Spinning; pose.SpinTurns = (byte)Math.Min(turns, 255); }
        }
        return pose;
    }

    /// <summary>
    /// Packs one mob for the wire. A mob streamed unseen sends no design and reads as a slime; its other
    /// facts still ride.
    /// </summary>
    public static MobAppeared AppearedOf(Mob mob, int netId, Belnozo.Items.ItemDatabase items)
    {
        MobFlags flags = MobFlags.None;
        if (mob.IsBoss) flags |= MobFlags.Boss;
        if (mob.Ally) flags |= MobFlags.Ally;
        if (mob.Summoned) flags |= MobFlags.Summoned;
        if (mob.Settles) flags |= MobFlags.Settles;
        if (mob.Spared) flags |= MobFlags.Spared;
        if (mob.Defends) flags |= MobFlags.Defends;
        if (mob.Seated) flags |= MobFlags.Seated;
        // A non-empty FolkLook is enough to mark the mob as Folk; the look itself is sent below.
        if (mob.FolkLook.Length > 0) flags |= MobFlags.Folk;
        if (mob.StreamUnseen) flags |= MobFlags.Unseen;
        var outfit = new List<MobOutfit.Item>();
        // A mob without an outfit owner sends an empty outfit list rather than null.
        if (mob.Outfit is { } outfitOwner) foreach (var (slot, def) in outfitOwner.Worn) outfit.Add(MobOutfit.Encode(slot, def, items));
        return new MobAppeared
        {
            NetId = netId,
            Design = mob.StreamUnseen ? "" : mob.Kind.DesignId,
            Species = (byte)(mob.StreamUnseen ? MobSpecies.Slime : mob.Kind.Species),
            Tier = mob.Tier,
            Name = mob.Kind.Name,
            HeightMetres = mob.Kind.HeightMetres,
            WidthMetres = mob.Kind.WidthMetres,
            Health = mob.Health,
            MaxHealth = mob.MaxHealth,
            Flags = flags,
            FolkLook = mob.FolkLook,
            Outfit = [.. outfit],
            OffHand = mob.OffHand is { } offHand ? MobOutfit.Encode(EquipSlot.MainHand, offHand, items) : null,
            Feet = mob.VisualFeet,
            Facing = mob.Facing,
        };
    }
}
