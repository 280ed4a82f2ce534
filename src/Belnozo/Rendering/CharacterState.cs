using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Rendering;

/// <summary>One avatar's animation inputs for a frame — the same handful of numbers the player
/// keeps for itself. A record purely because that removes the boilerplate, not for value
/// semantics.</summary>
public record struct CharacterState(
    Vector3 Position, float Facing, float Lean, float WalkPhase, float WalkIntensity,
    bool IsSwinging, float SwingProgress, SwingStyle SwingStyle,
    float SprintBlend = 0f, bool IsAiming = false, Archetype? Held = null, float FireRecoil = 0f,
    float ReloadProgress = 0f, float ThrowProgress = 0f, bool IsPistol = false,
    float ChestBulge = 0f, float AimPitch = 0f, RidePose Ride = RidePose.None,
    float RidePitch = 0f, float BlockGuard = 0f, AnimationOverlay Anim = default,
    float Sidestep = 0f, float EatProgress = 0f, SheathSlot Sheath = SheathSlot.None,
    bool Stowed = false, float SheathReach = 0f, float Grow = 1f, bool DualWield = false,
    float OffRecoil = 0f, Repose Repose = Repose.Standing, float Gesture = 0f,
    SwingCue Cue = default, bool HandOther = false, SwimPose Swim = default,
    bool DualBlades = false, float AimBlend = 1f, bool Shield = false)
{
    // The names a person's state is built under by the rigs that draw villagers and mobs.
    public Vector3 Feet { get => Position; init => Position = value; }
    public float Yaw { get => Facing; init => Facing = value; }
    public float UseTime { get => SwingProgress; init => SwingProgress = value; }
    public SwingStyle Style { get => SwingStyle; init => SwingStyle = value; }
    public Archetype? MainHand { get => Held; init => Held = value; }
    public float Recoil { get => FireRecoil; init => FireRecoil = value; }
    public float ReloadTime { get => ReloadProgress; init => ReloadProgress = value; }
    public bool Pistol { get => IsPistol; init => IsPistol = value; }
    public float Bulk { get => ChestBulge; init => ChestBulge = value; }
    public AnimationOverlay AnimationOverlay { get => Anim; init => Anim = value; }
    public bool DualPistols { get => DualWield; init => DualWield = value; }
    public float OffFireRecoil { get => OffRecoil; init => OffRecoil = value; }
    public SwingCue BlowCue { get => Cue; init => Cue = value; }
    public bool DualSwing { get => DualBlades; init => DualBlades = value; }

    /// <summary>A machine's rider: how it sits, and the machine's bank and turn drawn as the lean and the nose.</summary>
    public RidePose MechPose { get => Ride; init => Ride = value; }
    public float MechBank { get => Lean; init => Lean = value; }
    public float MechTurn { get => RidePitch; init => RidePitch = value; }

    /// <summary>How far a sidestep is carried through, apart from its direction.</summary>
    public float SidestepAmount { get; init; }

    /// <summary>Captures a player's animation state, for drawing that player's own body
    /// (first-person view model, future third-person view).</summary>
    public static CharacterState Of(Player player) => new(
        player.RidePerch ?? player.VisualFeet,
        player.VisualFacing + player.Animation.Overlay.SpinRadians,
        // Only the swim's drift lean shares `Lean` — blend it toward the facing tilt, which
        // this avatar's `RidePitch` already poses.
        player.Ride == RidePose.None ? player.Lean * (1f - player.SwimBlend) : player.RideBank,
        player.WalkPhase, player.WalkIntensity,
        player.IsSwinging, player.SwingProgress, player.SwingStyle, player.SprintBlend,
        player.AimShown,
        // A shield isn't a held weapon — `ViewModel.Draw` shows it only while something is
        // open, so the avatar would otherwise carry it (and fling its phantom weapon) on every
        // left-click.
        Shields.IsShield(player.Equipment.MainHand) ? null : player.Equipment.MainHand?.Archetype,
        player.FireRecoil, player.ReloadProgress, player.ThrowProgress,
        Guns.IsPistol(player.Equipment.MainHand),
        CharacterRig.ChestBulgeOf(player.Equipment, Player.Height),
        player.AimPitch, player.Ride, player.RidePitch, player.GuardDrawn, player.Animation.Overlay,
        player.Sidestep, player.EatProgress, Sheaths.SlotFor(player.Equipment.MainHand),
        player.WeaponStowed, player.SheathReach, Grow: 1f,
        DualWield: false, OffRecoil: 0f, Repose: default, Gesture: 0f,
        Cue: player.Cue,
        // Whether the sheath's empty matters — so a wearer holsters empty-handed too.
        HandOther: player.HeldTool != null || player.HeldArmourPreview != null,
        Swim: player.Ride == RidePose.None ? player.Swim : default,
        DualBlades: DualPairs.IsBladePair(player.Equipment.MainHand),
        AimBlend: player.Equipment.MainHand?.Archetype == Archetype.Spear
            ? player.AimBlend : 1f,
        Shield: Shields.CarriedBy(player.Equipment.MainHand) != null);
}
