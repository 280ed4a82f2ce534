using System.Runtime.CompilerServices;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// A body built from voxel parts — torso, hair, two arms, two legs — each baked into its own
/// mesh. They are assembled from coordinates (<see cref="ModelLibrary"/>) so they line up
/// exactly and pivot from their joints.
///
/// Whose body it is depends on what is handed in: the player's painters by default, or a
/// villager's avatar painters, each at the given world height.
/// </summary>
public sealed partial class CharacterRig : IDisposable
{
	/// <summary>
	/// When set, the body is drawn with its dark eye voxels turned red.
	/// </summary>
	public bool RedEyes { get; set; }

	private VoxelModel? _bodyRedEyes;
	private readonly Action<MicroCanvas> _bodyPainter;
	private readonly GL _gl;
	private readonly float _worldHeight;
	private readonly VoxelModel _body, _hair, _legLeft, _legRight, _armLeft, _armRight;

	private const float StrideAmplitude = 0.88f;
	private const float SprintStrideAmplitude = 1.12f;
	private const float ArmSwingRatio = 0.82f;

	private const float SidestepAmplitude = 0.42f;
	private const float SidestepTrail = 0.6f;

	private const float GuardAngle = 0.55f;
	public const float GripAngle = -0.85f;
	private readonly System.Numerics.Vector3 _pivot;
	private readonly WornArmour _armour;

	/// <summary>The right arm's swing while aiming a bow.</summary>
	public const float BowAimArmRight = 1.52f;

	/// <summary>The right arm's swing while guarding.</summary>
	public const float GuardArmRight = 1.34f;

	/// <summary>How far across the chest that hand comes back.</summary>
	public const float GuardArmYaw = -0.42f;

	/// <summary>How far the guarding arm drops while the guard is not fully raised.</summary>
	public const float GuardSag = 0.26f;

	public const float DrainedGuard = 0.1f;

	public const float GuardRoll = -1.22f;

	public const float GuardPitch = -1.11f;

	public const float BowAimYawRight = -0.1f;

	private const float BowJutBack = 0.45f;

	private const float MusketRestYaw = -0.1745f;

	private const float BowStringUnits = 2.5f;
	private const float BowRiserUnits = -2.5f;

	/// <summary>How far the thighs swing forward to sit.</summary>
	private const float SitAngle = 1.34f;
	private const float SeatedHands = 0.62f;

	public const float GuardRaiseFloor = 0.0001f;

	internal const float TwoHandReadyBend = 0.06f;

	internal const float SpearGuardArm = 1.25f;
	internal const float SpearGuardYaw = 0.4f;
	internal const float SpearGuardPitch = -1.02f;
	internal const float SpearGuardWeaponYaw = 0.5f;

	internal const float TwoHandReadyTurn = -0.15f;

	internal const float TwoHandReadyDipMetres = 0.01f;

	internal const float DualGuardArm = 1.55f;
	internal const float DualGuardYaw = 0.9f;

	internal const float DualGuardPitch = -0.8f;
	internal const float DualGuardRoll = -1.22f;
	internal const float DualGuardWeaponYaw = 0.5f;

	private const float SmashRecoverHold = 0.35f;
	private const float ArmPole = 0.005f;

	internal const float SinkFromMetres = 0.45f;

	internal const float SinkWholeMetres = 0.5f;

	public const float TwoHandLetGoRange = 0.3f;
	public const float TwoHandGripShare = 0.4f;

	internal const float ShieldCarryArm = 0.3f;

	internal const float ShieldCarryYaw = 0.12f;

	internal const float ShieldArmFollow = 0.35f;

	internal const float ShieldGuardArm = 1.25f;

	internal const float ShieldGuardYaw = -0.55f;

	public const float ShieldScale = 1.4f;

	internal const float ShieldCarrySeatMetres = 0.05f;

	internal const float ShieldGuardSeatMetres = 0.03f;

	internal const float ShieldGuardTilt = 0.12f;

	internal const float ShieldBackCentreMetres = 0.72f;

	private const float ForgeShieldBackFace = 14f;

	/// <summary>
	/// Wraps a body painter so that, after painting, the topmost row of dark eye voxels — and the
	/// dark voxels below each of them — are painted red.
	/// </summary>
	internal static Action<MicroCanvas> RedEyed(Action<MicroCanvas> body)
	{
		// The returned painter runs the given one first, then recolours its result in place, so it
		// can stand wherever a plain body painter is expected.
		return canvas =>
		{
			body(canvas);
			// Dark eye voxels grouped by height, each row holding the (x, z) columns where one was
			// found.
			var rows = new Dictionary<int, List<(int X, int Z)>>();
			for (int x = 0; x < canvas.SizeX; x++)
			{
				for (int y = 0; y < canvas.SizeY; y++)
				{
					for (int z = 0; z < canvas.SizeZ; z++)
					{
						if (canvas.Get(x, y, z) == Belnozo.World.BlockType.EyeDark)
						{
							if (!rows.TryGetValue(y, out var row))
							{
								rows[y] = row = new List<(int X, int Z)>();
							}
							row.Add((x, z));
						}
					}
				}
			}
			// With no dark eye voxels the painted body is left exactly as the inner painter made
			// it.
			if (rows.Count == 0)
			{
				return;
			}

			// The highest row holding both eyes, or the highest row at all.
			int top = rows.Where(r => r.Value.Count >= 2).Select(r => r.Key).DefaultIfEmpty(rows.Keys.Max()).Max();
			// Only columns found in the chosen row are recoloured. Dark voxels at other heights
			// stay dark unless they sit directly below one of these columns.
			foreach (var (x, z) in rows[top])
			{
				// Each column is walked downward from the chosen row and stops at the first voxel
				// that is not dark eye, so a taller eye turns fully red. The y >= 0 test keeps the
				// walk inside the canvas.
				for (int y = top; y >= 0 && canvas.Get(x, y, z) == Belnozo.World.BlockType.EyeDark; y--)
				{
					canvas.Set(x, y, z, Belnozo.World.BlockType.Lava);
				}
			}
		};
	}

	public CharacterRig(GL gl, Single worldHeight)
		: this(gl, worldHeight, ModelLibrary.PlayerBody, ModelLibrary.PlayerLegLeft, ModelLibrary.PlayerLegRight, ModelLibrary.PlayerArmLeft, ModelLibrary.PlayerArmRight)
	{
	}

	public CharacterRig(GL gl, Single worldHeight, Action<MicroCanvas> body, Action<MicroCanvas> legLeft, Action<MicroCanvas> legRight, Action<MicroCanvas> armLeft, Action<MicroCanvas> armRight, Action<MicroCanvas>? hair = null)
	{
		_armour = new WornArmour(gl);
		_bodyPainter = body;
		_gl = gl;
		_worldHeight = worldHeight;
		_body = Part(gl, body, worldHeight);
		_legLeft = Part(gl, legLeft, worldHeight);
		_legRight = Part(gl, legRight, worldHeight);
		_armLeft = Part(gl, armLeft, worldHeight);
		_armRight = Part(gl, armRight, worldHeight);
		// With no hair painter, _hair holds null despite its non-nullable type.
		_hair = hair == null ? null! : Part(gl, hair, worldHeight);
		// Every limb is placed relative to the torso's pivot, so the torso model decides where all
		// the other parts line up.
		_pivot = _body.LocalPivot;
	}

	/// <summary>A rig whose parts are baked without a GL context.</summary>
	internal static CharacterRig Headless(Single worldHeight, VillagerBodies.Avatar avatar, Boolean dressed = false)
	{
		VoxelModel Make(VillagerBodies.Part part)
		{
			// Same 2×2×2 bake and unit scale as Part, so a headless rig lines up with one built on
			// a GL context.
			return VoxelModel.Headless(VoxelModel.Bake(avatar.Painter(part), 2, 2, 2, false, false, null), ModelLibrary.PlayerUnits, worldHeight);
		}

		return new CharacterRig(worldHeight, avatar.Painter(VillagerBodies.Part.Body),
			Make(VillagerBodies.Part.Body), Make(VillagerBodies.Part.Hair),
			Make(VillagerBodies.Part.LegLeft), Make(VillagerBodies.Part.LegRight),
			Make(VillagerBodies.Part.ArmLeft), Make(VillagerBodies.Part.ArmRight), dressed);
	}

	private CharacterRig(Single worldHeight, Action<MicroCanvas> bodyPainter, VoxelModel body, VoxelModel hair, VoxelModel legLeft, VoxelModel legRight, VoxelModel armLeft, VoxelModel armRight, Boolean dressed = false)
	{
		// A headless rig has armour only when dressed is set; otherwise _armour holds null.
		_armour = dressed ? new WornArmour(null) : null!;
		_bodyPainter = bodyPainter;
		// A headless rig has no GL context.
		_gl = null!;
		_worldHeight = worldHeight;
		_body = body;
		_hair = hair;
		_legLeft = legLeft;
		_legRight = legRight;
		_armLeft = armLeft;
		_armRight = armRight;
		_pivot = body.LocalPivot;
	}

	internal (VoxelModel Body, VoxelModel Hair, VoxelModel LegLeft, VoxelModel LegRight, VoxelModel ArmLeft, VoxelModel ArmRight) Parts
		=> (_body, _hair, _legLeft, _legRight, _armLeft, _armRight);

	/// <summary>Hair shows only while nothing is worn on the head.</summary>
	public static Boolean ShowsHair(Equipment equipment)
	{
		return equipment.Get(EquipSlot.Head) == null;
	}

	public static CharacterRig From(GL gl, Single worldHeight, VillagerBodies.Avatar avatar)
	{
		return new CharacterRig(gl, worldHeight,
			avatar.Painter(VillagerBodies.Part.Body),
			avatar.Painter(VillagerBodies.Part.LegLeft),
			avatar.Painter(VillagerBodies.Part.LegRight),
			avatar.Painter(VillagerBodies.Part.ArmLeft),
			avatar.Painter(VillagerBodies.Part.ArmRight),
			avatar.Painter(VillagerBodies.Part.Hair));
	}

	private static VoxelModel Part(GL gl, Action<MicroCanvas> build, Single worldHeight)
	{
		return new VoxelModel(gl, build, 2, 2, 2, ModelLibrary.PlayerUnits, worldHeight);
	}

	public Single Scale => _body.Scale;

	/// <summary>Where a design voxel's centre sits, relative to the model's pivot, at the given height.</summary>
	public static Vector3 DesignVoxelAt(Int32 designX, Int32 designY, Int32 designZ, Single worldHeight)
	{
		// The offset is measured from DesignPivot in design units, then scaled by worldHeight /
		// PlayerUnits. Doubling worldHeight doubles the returned offset.
		return (ModelLibrary.DesignVoxelCentre(designX, designY, designZ) - DesignPivot) * (worldHeight / ModelLibrary.PlayerUnits);
	}

	/// <summary>The depth of the body's front-to-back midline (through the mouth), at the given height.</summary>
	public static Single MidlineOf(Single worldHeight)
	{
		return (ModelLibrary.Mouth.Z - DesignPivot.Z) * (worldHeight / ModelLibrary.PlayerUnits);
	}

	public static Single DesignVoxelSize(Single worldHeight)
	{
		return ModelLibrary.DesignVoxelUnits * worldHeight / ModelLibrary.PlayerUnits;
	}

	/// <summary>
	/// The design-space point the body pivots about: the centre of the footprint in X and Z, at the
	/// base in Y.
	/// </summary>
	private static System.Numerics.Vector3 DesignPivot => new System.Numerics.Vector3(32f, 0f, 32f);

	private static Vector3 AimTilted(Vector3 anchor, Vector3 offset, Single pitch)
	{
		return RangedHold.AimTilted(anchor, offset, pitch);
	}

	/// <summary>The swing and yaw that point an arm along <paramref name="direction"/>.</summary>
	private static (Single, Single) ArmAngles(Vector3 direction)
	{
		Vector3 along = Vector3.Normalize(direction);
		// Swing is the angle from straight down, so a direction of (0, -1, 0) gives 0 and (1, 0,
		// 0) gives π/2 with yaw 0. The clamp keeps Acos inside its domain when rounding leaves the
		// normalised Y just past ±1.
		Single swing = MathF.Acos(Math.Clamp(-along.Y, -1f, 1f));
		Single yaw = MathF.Atan2(-along.Z, along.X);
		return (swing, yaw);
	}

	private Vector3 ShoulderPoint(Vector3 joint, Vector3 gap)
	{
		return (joint - _pivot) * Scale + gap;
	}

	private Vector3 MouthPoint()
	{
		return (ModelLibrary.Mouth - _pivot) * Scale;
	}

	/// <summary>How far the right hand has to be carried to bring a portion to the mouth.</summary>
	private Vector3 EatReach(CharacterState player, Pose pose)
	{
		// A value of zero or less means no bite is in progress, so the hand is not pulled toward
		// the mouth.
		if (player.EatProgress <= 0f)
		{
			return Vector3.Zero;
		}

		Single t = player.EatProgress;
		Vector3 hand = PointOnLimb(ModelLibrary.HandRight, ModelLibrary.ShoulderRight, pose.ArmRight, pose.ArmYaw) + GapArmRight;
		// The hand is carried toward a point the lift sits below the mouth. The eat weight scales
		// the whole reach, so the hand travels out and back smoothly.
		return (MouthPoint() + new Vector3(0f, Belnozo.World.WorldScale.ToVoxels(EatLiftMetres(t)), 0f) - hand) * EatWeight(t);
	}

	/// <summary>How far into the reach to the mouth a bite is: easing in at the start, out at the end.</summary>
	public static Single EatWeight(Single t)
	{
		// This ramps up over the first 0.22 of the bite, holds at 1, and ramps down over the last
		// 0.2. For example, t = 0.11 gives 0.5, t = 0.5 gives 1 and t = 0.9 gives 0.5.
		return Math.Clamp(t / 0.22f, 0f, 1f) * Math.Clamp((1f - t) / 0.2f, 0f, 1f);
	}

	/// <summary>
	/// How far below the mouth the held portion is: rising to it, dipping in small bites between
	/// <see cref="Bites"/>, then falling away again.
	/// </summary>
	public static Single EatLiftMetres(Single t)
	{
		// Bites[0] and Bites[1] must lie strictly between 0 and 1 with first < last. Otherwise t /
		// first or the division by 1 - last divides by zero.
		Single first = Bites[0];
		Single last = Bites[1];
		if (t <= first)
		{
			// The portion rises from 0.18 m below the mouth to 0.015 m below it, eased by
			// smoothstep.
			return Single.Lerp(-0.18f, -0.015f, SmoothStep(t / first));
		}
		if (t < last)
		{
			// One sine arch per bite window. Halfway between first and last the portion dips a
			// further 0.065 m, to 0.08 m below the mouth, and it is back at 0.015 m at both ends.
			return -0.015f - MathF.Sin((t - first) / (last - first) * MathF.PI) * 0.065f;
		}
		return Single.Lerp(-0.015f, -0.18f, SmoothStep((t - last) / (1f - last)));
	}

	private static Single SmoothStep(Single x)
	{
		x = Math.Clamp(x, 0f, 1f);
		// Smoothstep 3x² − 2x³ has zero slope at 0 and 1, so the rise and fall start and stop
		// without a jolt.
		return x * x * (3f - 2f * x);
	}

	/// <summary>From the right hand, at this swing and yaw, to the mouth.</summary>
	public static Vector3 MouthDelta(Single swing, Single yaw)
	{
		return ModelLibrary.Mouth - (ModelLibrary.ShoulderRight + WristOffset(swing, yaw));
	}

	public static (Single, Single) AnglesToward(Vector3 direction)
	{
		return ArmAngles(direction);
	}

	private Matrix4x4 Limb(Vector3 joint, Single swing, in BodyFrame frame, Boolean upper, Vector3 gap, Single yaw = 0, Single side = 0)
	{
		return LimbMatrix(joint, swing, frame, upper, gap, yaw, side, Scale, _pivot);
	}

	private static Matrix4x4 LimbMatrix(Vector3 joint, Single swing, in BodyFrame frame, Boolean upper, Vector3 gap, Single yaw, Single side, Single scale, Vector3 pivot)
	{
		ref readonly var b = ref frame;
		// System.Numerics matrices multiply row vectors, so the leftmost factor acts first. The
		// joint is moved to the origin, swung about Z, spread sideways about X, yawed, scaled,
		// then set back relative to the pivot plus the gap. Reordering these changes where the
		// limb bends.
		Matrix4x4 placed = Matrix4x4.CreateTranslation(-joint)
			* Matrix4x4.CreateRotationZ(swing) * Matrix4x4.CreateRotationX(-side)
			* Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateScale(scale)
			* Matrix4x4.CreateTranslation((joint - pivot) * scale + gap);
		return b.Place(placed, upper);
	}

	/// <summary>
	/// The hips' own turn — twist, bend and side lean — about <paramref name="hipHeight"/>, the hip
	/// joints' height. Identity while the waist is still.
	/// </summary>
	public static Matrix4x4 WaistOf(in Pose p, Single hipHeight)
	{
		if (WaistStill(p))
		{
			return Matrix4x4.Identity;
		}

		// The twist, bend and side lean turn about the hip height rather than the feet, so the
		// legs stay put while the trunk turns.
		return Matrix4x4.CreateTranslation(0f, -hipHeight, 0f)
			* Matrix4x4.CreateRotationY(p.WaistTwist)
			* Matrix4x4.CreateRotationZ(-p.WaistBend)
			* Matrix4x4.CreateRotationX(p.WaistSide)
			* Matrix4x4.CreateTranslation(0f, hipHeight, 0f);
	}

	/// <summary>
	/// The whole body's frame: its tumble (see <see cref="TumbleOf"/>), the waist's turn on top of
	/// it, and the pose's turn, shift, lean and facing.
	/// </summary>
	public BodyFrame FrameOf(in CharacterState state, in Pose pose) => FrameOf(state, pose, HipHeight);

	public static BodyFrame FrameOf(in CharacterState state, in Pose pose, Single hipHeight)
	{
		Matrix4x4 tumble = TumbleOf(state, hipHeight);
		// The waist's turn is applied before the tumble, so a tumbling body carries its twisted
		// waist with it.
		Matrix4x4 waist = WaistStill(pose) ? tumble : WaistOf(pose, hipHeight) * tumble;
		return new BodyFrame(waist, tumble, pose.Turn, pose.Shift, state.Lean, state.Facing);
	}

	private static Boolean WaistStill(in Pose p)
	{
		return p.WaistTwist == 0f && p.WaistBend == 0f && p.WaistSide == 0f;
	}

	public static Matrix4x4 Tumble(Single flip, Single roll, Single hipHeight)
	{
		// When there is no flip and no roll, the identity is returned and the matrix products are
		// skipped.
		if (flip == 0f && roll == 0f)
		{
			return Matrix4x4.Identity;
		}

		// Flip pitches about Z and roll tips about X, both about a point at hipHeight.
		return Matrix4x4.CreateTranslation(0f, -hipHeight, 0f)
			* Matrix4x4.CreateRotationZ(-flip) * Matrix4x4.CreateRotationX(roll)
			* Matrix4x4.CreateTranslation(0f, hipHeight, 0f);
	}

	/// <summary>The hip joints' height above the model's pivot.</summary>
	public Single HipHeight => (ModelLibrary.HipLeft.Y - _pivot.Y) * Scale;

	public static Matrix4x4 TumbleOf(in CharacterState player, Single hipHeight)
	{
		Matrix4x4 falling = Tumble(player.Anim.FlipRadians + ReposeFlip(player), player.Anim.RollRadians, hipHeight);
		// The negated test also treats a NaN blend as not swimming.
		if (!(player.Swim.Blend > 0f))
		{
			return falling;
		}
		return falling * SwimLie(player);
	}

	public static Matrix4x4 SwimLie(in CharacterState player)
	{
		var swim = player.Swim;
		if (swim.Blend <= 0f)
		{
			return Matrix4x4.Identity;
		}
		// The blend is capped at 1, so an overshooting blend never tips the body past full lying.
		var took = MathF.Min(1f, swim.Blend);
		// At full blend the body pitches about 1.5 rad plus the swim pitch, nearly flat, about
		// SwimPivot rather than the hips.
		return Tumble(took * (1.5f + swim.Pitch), took * Entities.SwimStroke.Roll(swim.Phase, swim.Effort, swim.Sprint), SwimPivot);
	}

	/// <summary>
	/// A lying pose tips the body flat; a leaning pose adds only a slight back tilt.
	/// </summary>
	public static Single ReposeFlip(in CharacterState player)
	{
		return player.Repose switch { Entities.Repose.Leaning => -0.12f, Entities.Repose.Lying => -MathF.PI / 2f, _ => 0f };
	}

	/// <summary>
	/// Where a point on a limb has got to, given the limb's swing — so a held object can follow
	/// the hand rather than the shoulder.
	/// </summary>
	private Vector3 PointOnLimb(Vector3 point, Vector3 joint, Single swing, Single yaw = 0)
	{
		// The wrist offset is in design units about the joint. Both terms are scaled before
		// adding, and the joint is taken relative to the rig's pivot.
		return WristOffset(point, joint, swing, yaw) * Scale + (joint - _pivot) * Scale;
	}

	/// <summary>
	/// Where the right hand rides on its arm, measured from the shoulder joint.
	/// </summary>
	public static Vector3 WristOffset(Single swing, Single yaw = 0) => WristOffset(ModelLibrary.HandRight, ModelLibrary.ShoulderRight, swing, yaw);

	private static Vector3 WristOffset(Vector3 point, Vector3 joint, Single swing, Single yaw)
	{
		return Vector3.Transform(point - joint,
			Matrix4x4.CreateRotationZ(swing) * Matrix4x4.CreateRotationY(yaw));
	}

	/// <summary>
	/// Where the left hand rests at this swing, in the same frame as the rest of the body, for a
	/// body of the given world height.
	/// </summary>
	public static Vector3 LeftWristAt(Single swing, Single worldHeight)
	{
		var scale = worldHeight / ModelLibrary.PlayerUnits;
		return WristOffset(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft, swing, 0f) * scale
			+ (ModelLibrary.ShoulderLeft - DesignPivot) * scale + GapArmLeft;
	}

	public static Pose PoseFor(Belnozo.Core.Player player, Boolean holdingItem)
	{
		return PoseFor(CharacterState.Of(player), holdingItem);
	}

	/// <summary>A seated or free-riding body takes no stride (on foot or standing on a ride it walks), and an animation that replaces the pose stops every
	/// combat motion, keeping at most a lead-out that is still running.</summary>
	private static CharacterState Settled(CharacterState player)
	{
		if (player.Ride is not (Belnozo.Core.RidePose.None or Belnozo.Core.RidePose.Standing))
		{
			player.WalkIntensity = 0f;
			player.SprintBlend = 0f;
		}
		if (player.Anim.Replaces)
		{
			player.IsSwinging = false;
			player.BlockGuard = 0f;
			player.IsAiming = false;
			player.ReloadProgress = 0f;
			player.ThrowProgress = 0f;
			player.Cue = LeadOutOnly(player.Cue);
		}
		return player;
	}

	/// <summary>
	/// The lead-out of a blow or smash that is still running, no longer active and with its smash
	/// phase reset; nothing otherwise.
	/// </summary>
	private static Belnozo.Entities.SwingCue LeadOutOnly(in Belnozo.Entities.SwingCue cue)
	{
		// Only a blow or smash whose lead-out has started and not yet run out is kept. It comes
		// back inactive, with its smash phase reset to None and zeroed timings. Anything else
		// becomes the default cue.
		return cue.Last.Kind is Entities.EntryKind.Blow or Entities.EntryKind.Smash && cue.LeadSeconds > 0f && cue.LeadAge < cue.LeadSeconds
			? new Entities.SwingCue(false, cue.Set, cue.Blow, cue.Entry, cue.EntryWeight, cue.Last, cue.LeadAge, cue.LeadSeconds, Entities.SmashPhase.None, 0f, 0f, cue.Aloft, 0, cue.ChainLength, cue.Air)
			: default;
	}

	/// <summary>Takes the motion's own inputs directly — no <see cref="Belnozo.Core.Player"/> — so
	/// another body (a villager's avatar) is posed the same way.</summary>
	public static Pose PoseFor(CharacterState player, Boolean holdingItem)
	{
		player = Settled(player);
		Entities.BlowPose? blow = FightingPose(player, holdingItem);
		Pose motion = PoseOnFoot(player, holdingItem, blow);

		// The plain guard arm is used only when no blow is posing the arm and no shield is up. A
		// shield has its own arm pose in ShieldArm.
		if (player.BlockGuard > 0f && blow is null && !ShieldState(player))
		{
			// A full guard of 1 gives no sag. At 0.5 the arm drops by half of GuardSag, to 1.34 −
			// 0.13 = 1.21.
			var raise = 1f - Math.Clamp(player.BlockGuard, 0f, 1f);
			motion = motion with
			{
				ArmRight = GuardArmRight - raise * GuardSag,
				ArmYaw = GuardArmYaw,
			};
		}

		// A two-hander's off hand takes the haft as the guard comes up: over twoHandGuardGripSeconds
		// of the time it has been held, else as far as it is raised; it lets go again as the weapon is
		// reached to its place.
		if (player.BlockGuard > 0f && blow is null && TwoHanded(player))
		{
			var cue = player.Cue;
			motion = motion with
			{
				Grip = (cue.GuardHeld is not null
					? GuardGripOf(in player, CombatTuning.Current)
					: cue.GuardRaise > 0f ? Math.Clamp(cue.GuardRaise, 0f, 1f) : Math.Clamp(player.BlockGuard, 0f, 1f))
					* (1f - CarryReachOf(player)),
			};
		}

		if (ShieldHeld(player, holdingItem))
		{
			motion = ShieldArm(motion, player);
		}

		// The left arm's swing before any hip hold, so the relaxed hold blends from the walking
		// swing rather than from an earlier adjustment.
		float leftArm = motion.ArmLeft;

		// A weapon stowed at the hip keeps the left arm near it.
		if (player.Stowed && player.Sheath == SheathSlot.Hip)
		{
			// The walking swing is damped to 30% around 0.38. For example, a left swing of 0.2
			// becomes 0.44.
			motion = motion with { ArmLeft = 0.38f + leftArm * 0.3f };
		}
		else if (player.Sheath == SheathSlot.Hip
			&& !player.IsSwinging && !player.IsAiming && player.SheathReach <= 0f)
		{
			// While drawing, the left arm glides toward the same relaxed hold.
			if (player.Cue.DrawGlide > 0f)
			{
				var relaxed = 0.38f + leftArm * 0.3f;
				motion = motion with
				{
					ArmLeft = Single.Lerp(motion.ArmLeft, relaxed, Math.Clamp(player.Cue.DrawGlide, 0f, 1f)),
				};
			}
		}

		// A carried weapon is reached for by the arm that holds it — both arms for a paired grip.
		Single glide = CarryReachOf(player);
		// The waist only shifts toward the hold while the carry reach has some weight. A sheath
		// with no reach target leaves the pose untouched.
		if (glide > 0f)
		{
			(float front, float across)? target = SheathHold.Reach(player.Sheath);
			if (target is (var front, var across))
			{
				Boolean paired = PairState(player);
				if (blow is null)
				{
					motion = motion with
					{
						ArmRight = Single.Lerp(motion.ArmRight, front, glide),
						ArmYaw = Single.Lerp(motion.ArmYaw, across, glide),
					};
					if (paired)
					{
						var left = LeftReachOf(glide);
						motion = motion with
						{
							ArmLeft = Single.Lerp(motion.ArmLeft, front, left),
							ArmYawLeft = Single.Lerp(motion.ArmYawLeft, -across, left),
						};
					}
				}

				// The same weight turns, bends and leans the waist within the configured limits.
				var held = SheathKeys(player.Sheath, glide, StrideOf(player));
				var config = CombatTuning.Current;
				// The limits are taken as absolute values, so a limit configured with either sign
				// clamps symmetrically.
				var turn = System.Math.Clamp(
					motion.WaistTwist + held.Item1,
					-System.MathF.Abs(config.WaistTwistLimit),
					System.MathF.Abs(config.WaistTwistLimit));
				var bend = System.Math.Clamp(
					motion.WaistBend + held.Item2,
					-System.MathF.Abs(config.WaistBendLimit),
					System.MathF.Abs(config.WaistBendLimit));
				var side = System.Math.Clamp(
					motion.WaistSide + held.Item3,
					-System.MathF.Abs(config.WaistSideLimit),
					System.MathF.Abs(config.WaistSideLimit));
				// The left arm follows the hold only while it is free.
				var arm = player.Stowed && player.Sheath == SheathSlot.Hip || paired ? motion.ArmLeft : motion.ArmLeft + held.Item4;
				motion = motion with
				{
					WaistTwist = turn,
					WaistBend = bend,
					WaistSide = side,
					ArmLeft = arm,
				};
			}
		}

		// Riding is applied first, so a seated, lying or leaning repose below overrides the leg
		// and arm angles it set.
		if (player.Ride == Belnozo.Core.RidePose.Seated)
		{
			// A rider sits with the thighs forward, pitched with the mount.
			motion = motion with { LegLeft = SitAngle + player.RidePitch, LegRight = SitAngle + player.RidePitch, BodyPitch = motion.BodyPitch + player.RidePitch, LiftLeft = 0f, LiftRight = 0f, Bob = 0f };
		}
		if (player.Repose == Entities.Repose.Seated)
		{
			// Seated: thighs level, both hands resting forward.
			motion = motion with
			{
				LegLeft = SitAngle,
				LegRight = SitAngle,
				ArmLeft = SeatedHands,
				ArmRight = SeatedHands,
				LiftLeft = 0f, LiftRight = 0f, Bob = 0f,
			};
		}
		else if (player.Repose == Entities.Repose.Lying)
		{
			// Lying: legs straight and both arms resting by the sides.
			motion = motion with { LegLeft = 0f, LegRight = 0f, ArmLeft = ShieldCarrySeatMetres, ArmRight = ShieldCarrySeatMetres, ArmYaw = 0f, ArmYawLeft = 0f, LiftLeft = 0f, LiftRight = 0f, Bob = 0f, TorsoYaw = 0f };
		}
		else if (player.Repose == Entities.Repose.Leaning)
		{
			// Leaning: the knees give a little and the arms hang back.
			motion = motion with { LegLeft = 0.16f, LegRight = -0.03f, ArmLeft = -0.24f, ArmRight = -0.24f, LiftLeft = 0f, LiftRight = 0f, Bob = 0f };
		}

		if (player.Gesture != 0f)
		{
			// A gesture swings the right arm, partly across the body.
			motion = motion with
			{
				ArmRight = motion.ArmRight + player.Gesture,
				ArmYaw = motion.ArmYaw + player.Gesture * 0.5f,
			};
		}

		if (player.Swim.Blend > 0f)
		{
			motion = SwimOver(motion, player);
		}

		// The animation overlay goes on after every motion layer above.
		Pose pose = Belnozo.Animation.PoseOverlay.Apply(motion, player.Anim);

		// A blow keeps the right arm it asked for over the overlay.
		if (blow is not null && !player.Anim.Replaces)
		{
			// Only the right arm and its yaw are restored from the motion. The overlay's other
			// limbs stay.
			pose = pose with { ArmRight = motion.ArmRight, ArmYaw = motion.ArmYaw };

			// A blow that lets go with the off hand brings the left arm back in too.
			if (blow is { Off: > 0f } raised)
			{
				pose = pose with
				{
					ArmLeft = Single.Lerp(pose.ArmLeft, motion.ArmLeft, raised.Off),
					ArmYawLeft = Single.Lerp(pose.ArmYawLeft, motion.ArmYawLeft, raised.Off),
				};
			}
		}

		// A pair's left arm holds the second blade: its blow and its guard keep both arms over the overlay.
		if ((blow is not null || player.BlockGuard > 0f) && !player.Anim.Replaces && PairState(player))
		{
			pose = pose with { ArmRight = motion.ArmRight, ArmYaw = motion.ArmYaw, ArmLeft = motion.ArmLeft, ArmYawLeft = motion.ArmYawLeft };
		}

		return pose;
	}

	/// <summary>How far a swimming body's limbs follow the stroke over whatever else asked of them.
	/// Hands busy with a weapon, a guard or food keep their pose.</summary>
	private static Pose SwimOver(Pose pose, in CharacterState player)
	{
		var swim = player.Swim;
		var blend = MathF.Min(1f, swim.Blend);
		var limbs = Entities.SwimStroke.LimbsAt(swim.Phase, swim.Effort, swim.Sprint);
		// Brace pins only the right arm. It covers any busy hand, and the left arm still swims
		// unless the hands are agreed.
		Boolean brace = player.IsSwinging || player.IsAiming || player.ReloadProgress > 0f
			|| player.ThrowProgress > 0f || player.EatProgress > 0f || player.BlockGuard > 0f
			|| player.SheathReach > 0f;
		// Both hands stay on an aimed, reloaded or paired weapon, or on a raised shield.
		Boolean handsAgreed = player.IsAiming || player.ReloadProgress > 0f
			|| (PairState(player) && (player.IsSwinging || player.BlockGuard > 0f || player.SheathReach > 0f))
			|| (ShieldState(player) && player.BlockGuard > 0f);
		var surfaced = Entities.SwimStroke.Lift(swim.SurfaceAbove, SwimPivot);
		return pose with
		{
			LegLeft = Single.Lerp(pose.LegLeft, limbs.LegLeft, blend),
			LegRight = Single.Lerp(pose.LegRight, limbs.LegRight, blend),
			LegSideLeft = pose.LegSideLeft * (1f - blend),
			LegSideRight = pose.LegSideRight * (1f - blend),
			LiftLeft = pose.LiftLeft * (1f - blend),
			LiftRight = pose.LiftRight * (1f - blend),
			ArmLeft = handsAgreed ? pose.ArmLeft : Single.Lerp(pose.ArmLeft, limbs.ArmLeft, blend),
			ArmYawLeft = handsAgreed ? pose.ArmYawLeft : Single.Lerp(pose.ArmYawLeft, limbs.ArmYawLeft, blend),
			ArmRight = brace || handsAgreed ? pose.ArmRight : Single.Lerp(pose.ArmRight, limbs.ArmRight, blend),
			ArmYaw = brace || handsAgreed ? pose.ArmYaw : Single.Lerp(pose.ArmYaw, limbs.ArmYawRight, blend),
			TorsoYaw = pose.TorsoYaw * (1f - blend),
			BodyPitch = pose.BodyPitch * (1f - blend),
			// The body rises toward the surface by the swim lift.
			Bob = Single.Lerp(pose.Bob, surfaced, blend),
		};
	}

	/// <summary>
	/// The point a foot stands on, in the world, by the body's live pose and tumble.
	/// </summary>
	public static Vector3 FootPoint(in CharacterState state, Boolean left)
	{
		// The foot is placed at the player's fixed height, not this rig's, because the method is
		// static.
		var voxel = Belnozo.Core.Player.Height / ModelLibrary.PlayerUnits;
		Pose pose = PoseFor(state, holdingItem: false);

		Single poseHip = (ModelLibrary.HipLeft.Y - DesignPivot.Y) * voxel;
		Vector3 joint = left ? ModelLibrary.HipLeft : ModelLibrary.HipRight;
		Vector3 gap = (left ? GapLegLeft : GapLegRight) + new Vector3(0, left ? pose.LiftLeft : pose.LiftRight, 0);
		Single swing = left ? pose.LegLeft : pose.LegRight;
		BodyFrame frame = FrameOf(state, pose, poseHip);
		var limb = LimbMatrix(joint, swing, frame, false, gap, 0f, left ? pose.LegSideLeft : pose.LegSideRight, voxel, DesignPivot);
		// The joint is taken down to pivot height, the sole of the standing body, before the limb
		// transform moves it. Bob is then added in world space.
		return Vector3.Transform(new Vector3(joint.X, DesignPivot.Y, joint.Z), limb)
			+ state.Position + new Vector3(0f, pose.Bob, 0f);
	}

	/// <summary>
	/// Where a point on the body belongs, in the pose the body is in — leaning and all.
	/// </summary>
	public static Vector3 BodyPoint(in CharacterState state, Vector3 point)
	{
		Pose pose = PoseFor(state, holdingItem: false);
		Single voxel = Belnozo.Core.Player.Height / ModelLibrary.PlayerUnits;
		// The hip height at the player's fixed size is used so the tumble and waist pivot where
		// FootPoint puts them.
		Single poseHip = (ModelLibrary.HipLeft.Y - DesignPivot.Y) * voxel;
		return Vector3.Transform(point, TrunkTransform(state, pose, poseHip)) + state.Position;
	}

	/// <summary>
	/// The state's own swing cue while active; otherwise one rebuilt from its older swing fields.
	/// </summary>
	internal static Belnozo.Entities.SwingCue CueOf(in CharacterState state)
	{
		// An active cue always wins. Otherwise a cue is rebuilt, from the dual-blade fields or
		// from the held item, sheath and swing style.
		if (state.Cue.Active)
		{
			return state.Cue;
		}
		return state.DualBlades
			? LegacyDualCue(state)
			: Belnozo.Entities.SwingContact.LegacyCue(state.Held, state.Sheath, state.SwingStyle);
	}
}
