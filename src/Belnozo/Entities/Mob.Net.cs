using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Entities;

/// <summary>A creature on the wire: the server sends its pose, a client's puppet wears it.</summary>
public sealed partial class Mob
{
    /// <summary>The highest a snake's head is carried, in shares of its rise; the pitch on the wire spans it.</summary>
    private const float LiftMost = 4f;
    private const float LiftPitchRange = 1.5f;

    private static float LiftPitch(float lift) => Math.Clamp(lift / LiftMost, 0f, 1f) * LiftPitchRange;
    private static float LiftFromPitch(float pitch) => Math.Clamp(pitch / LiftPitchRange, 0f, 1f) * LiftMost;

    /// <summary>What the server sends of it each tick.</summary>
    public MobPose NetPose()
    {
        var flags = MobPoseFlags.None;
        if (IsBlowing) flags |= MobPoseFlags.BlowDrawn;
        if (Aiming) flags |= MobPoseFlags.Aiming;
        if (OffHandFires) flags |= MobPoseFlags.OffHandFires;
        // Aloft as the blow reads it: the body's air when its step began.
        if (BlowCue.Aloft) flags |= MobPoseFlags.Aloft;
        if (StunnedFor > 0f) flags |= MobPoseFlags.Stunned;
        var clip = Animation.Clip;
        // A blow that ended still leads out: what it was, and how far the lead has run.
        var cue = BlowCue;
        bool leading = !IsBlowing && cue.LeadSeconds > 0f && cue.LeadAge < cue.LeadSeconds;
        return new MobPose
        {
            NetId = NetId,
            Feet = Feet,
            Facing = Facing,
            State = (byte)State,
            Flags = flags,
            WalkPhase = WalkPhase,
            WalkIntensity = WalkIntensity,
            Sidestep = Sidestep,
            SprintBlend = SprintBlend,
            Windup = Math.Clamp(WindupProgress / MathF.Max(0.01f, WindupDuration), 0f, 1f),
            Recover = RecoverFraction,
            // Out of a blow the cue still names the one it was drawn from.
            SwingSet = (byte)(IsBlowing ? SwingSet : cue.Set),
            SwingBlow = (byte)Math.Clamp(IsBlowing ? SwingBlow : cue.Blow, 0, 255),
            Run = (byte)(Math.Clamp(_run, 0, 15) | ((_biteCount & 15) << 4)),
            AimPitch = Body is null ? AimPitch : LiftPitch(StrikeLift),
            AimBlend = AimBlend,
            FireRecoil = FireRecoil,
            OffFireRecoil = OffFireRecoil,
            ThrowProgress = ThrowProgress,
            Reload = ReloadProgress,
            Stance = StanceBlend,
            HitFlash = HitFlashStrength,
            Air = _air,
            Health = Health,
            Clip = clip?.Id ?? "",
            ClipTime = clip is null ? 0f : Animation.Elapsed,
            LastSet = leading ? (byte)cue.Last.Set : (byte)0,
            LastBlow = leading ? (byte)Math.Clamp(cue.Last.Blow, 0, 255) : (byte)0,
            LastProgress = leading ? cue.Last.Progress : 0f,
            LeadFraction = leading ? cue.LeadAge / cue.LeadSeconds : 0f,
            LeadSeconds = leading ? cue.LeadSeconds : 0f,
        };
    }

    /// <summary>A puppet takes the server's pose: where it is, how it moves, the blow it is in. A serpent's
    /// body follows its head over <paramref name="dt"/>, first laid out as the server's was.</summary>
    public void ApplyNet(MobPose pose, float dt = 0f)
    {
        _body.Position = pose.Feet;
        _body.Velocity = Vector3.Zero;
        Facing = pose.Facing;
        if (Enum.IsDefined(typeof(MobState), (int)pose.State)) State = (MobState)pose.State;
        WalkPhase = pose.WalkPhase;
        WalkIntensity = pose.WalkIntensity;
        Sidestep = pose.Sidestep;
        SprintBlend = pose.SprintBlend;
        SwingSet = (SwingSet)pose.SwingSet;
        SwingBlow = pose.SwingBlow;
        _run = pose.Run & 15;
        _biteCount = (pose.Run >> 4) & 15;
        bool drawn = (pose.Flags & MobPoseFlags.BlowDrawn) != 0;
        if (drawn && !IsBlowing) StartBlowQuietly();
        IsBlowing = drawn;
        if (drawn)
        {
            SwingSet = (SwingSet)pose.SwingSet;
            SwingBlow = pose.SwingBlow;
            SwingStyle = SwingSets.ContactClass(SwingSet, SwingBlow);
        }
        // The cue the body is drawn from: the blow on, or the one that ended leading out.
        bool aloft = (pose.Flags & MobPoseFlags.Aloft) != 0;
        _air = pose.Air;
        if (drawn)
            BlowCue = new SwingCue(true, SwingSet, SwingBlow, default, 0f, default, 0f, 0f, default, 0f, 0f, aloft,
                ChainLength: RunLength(SwingSet, CombatTuning.Current), Air: pose.Air);
        else if (pose.LeadSeconds > 0f)
            BlowCue = default(SwingCue) with
            {
                Set = SwingSet, Blow = SwingBlow,
                Last = new BlowEntry(EntryKind.Blow, (SwingSet)pose.LastSet, pose.LastBlow, pose.LastProgress, SheathSlot.None),
                LeadAge = pose.LeadFraction * pose.LeadSeconds, LeadSeconds = pose.LeadSeconds, Air = pose.Air, Aloft = aloft,
            };
        else
            BlowCue = default(SwingCue) with { Set = SwingSet, Blow = SwingBlow, Air = pose.Air, Aloft = aloft };
        WindupProgress = pose.Windup * WindupDuration;
        RecoverFraction = pose.Recover;
        BlowProgress = State == MobState.Recover ? RecoverClock(SwingSet, SwingBlow, RecoverFraction)
            : drawn ? BlowClock(SwingSet, SwingBlow, pose.Windup) : 0f;
        Aiming = (pose.Flags & MobPoseFlags.Aiming) != 0;
        OffHandFires = (pose.Flags & MobPoseFlags.OffHandFires) != 0;
        StunnedFor = (pose.Flags & MobPoseFlags.Stunned) != 0 ? MathF.Max(StunnedFor, 0.25f) : 0f;
        if (Body is null) AimPitch = pose.AimPitch;
        else StrikeLift = LiftFromPitch(pose.AimPitch);
        AimBlend = pose.AimBlend;
        FireRecoil = pose.FireRecoil;
        OffFireRecoil = pose.OffFireRecoil;
        ThrowProgress = pose.ThrowProgress;
        ReloadProgress = pose.Reload;
        StanceBlend = pose.Stance;
        HitFlashStrength = pose.HitFlash;
        if (pose.Clip is { Length: > 0 } id)
        {
            if (Animation.Clip?.Id != id && AnimationLibrary.TryGet(id) is { } clip) Animation.Start(clip);
            if (Animation.Clip?.Id == id) Animation.SeekTo(pose.ClipTime);
        }
        else if (Animation.IsPlaying) Animation.Stop();
        if (Body is { } snake)
        {
            var posed = SerpentPoseNow();
            snake.Advance(pose.Feet, pose.Facing, BodySize, WalkPhase, WalkIntensity, posed, dt);
        }
        VisualFeet = IsPuppet ? VisualFeet : pose.Feet;
        if (!IsPuppet || Vector3.DistanceSquared(VisualFeet, pose.Feet) > 64f) VisualFeet = pose.Feet;
        VisualFacing = pose.Facing;
    }
}
