using System.Numerics;

namespace Belnozo.Rendering;

// A sail's animation state, sampled at one instant.
public readonly record struct SailPose( float Swing, float Fill, float Side, float Flutter, float Phase, float Vane )
{
	// The resting pose.
	public static readonly SailPose Rest = new( Swing: 0f, Fill: 0f, Side: 1f, Flutter: 0f, Phase: 0f, Vane: 0f );
}

// A lantern's hang: `Side` and `Fore` are tilt angles in radians.
public readonly record struct LanternPose( float Side, float Fore )
{
	/// <summary>
	/// System.Numerics uses row vectors, so the tilt from -Side about X applies first, then Fore
	/// about Z.
	/// </summary>
	public Matrix4x4 Turn { get => Matrix4x4.CreateRotationX( -Side ) * Matrix4x4.CreateRotationZ( Fore ); }
}
