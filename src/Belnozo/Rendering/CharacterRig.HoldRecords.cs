using System.Numerics;
using Belnozo.Items;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;
public sealed partial class CharacterRig: IDisposable {
	/// <summary>
	/// A held weapon's placement inputs; the optional fields default to an upright, unturned grip
	/// with no armour offset and no glide.
	/// </summary>
	public readonly record struct WeaponInHand(
		ItemFrame Frame, float ItemScale, HeldStyle Style,
		bool TopRaised = false, float ArmourBehind = 0f, bool Turned = false,
		float? Glide = null);
	/// <summary>
	/// Transforms handed to the renderer for one posed character; Weapon and OffWeapon are null
	/// when that hand holds nothing.
	/// </summary>
	public readonly record struct RigMatrices(
		Pose Pose, Vector3 Position, Matrix4x4 Body, Matrix4x4 LegLeft, Matrix4x4 LegRight,
		Matrix4x4 ArmLeft, Matrix4x4 ArmRight, Matrix4x4? Weapon, Vector3 WeaponOrigin,
		Matrix4x4? OffWeapon = null);
	private readonly record struct MeleeHoldOf(Matrix4x4 Local, Vector3 Seated, float Scoot);
	/// <summary>
	/// Where the off hand grips and how strongly it is pulled there.
	/// </summary>
	internal readonly record struct SupportHand(Vector3 Target, float FloatMetres, float LetGo, float Weight,
		float Swing, float Yaw, Vector3 Gap, Vector3 Wrist);
	/// <summary>The whole spear bind in one place: the swing of each hand together with the weapon, the roll and bend
	/// of the weapon's grip, and its shift.</summary>
	internal readonly partial record struct SpearPlan(
		float Swing, float LeftSwing, float LeftYaw, float Twist, float Bend, float ShiftMetres,
		float Ease, Vector3 HandFromShoulder, float Lunge, float Hop);
}
