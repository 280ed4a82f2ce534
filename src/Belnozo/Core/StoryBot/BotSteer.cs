using System.Numerics;

namespace Belnozo.Core.StoryBot;

/// <summary>
/// Steering shared between bot styles: the angle maths and the drop-stall watch
/// do not depend on which.
/// </summary>
internal static class BotSteer
{
	// Yaw and pitch are radians. World is Y-up, and yaw zero faces +X.
	/// <summary>
	/// Radians of view per mouse count. The bot steers with the pixel count it
	/// would send over the wire.
	/// </summary>
	public const float MouseSensitivity = 0.0025f;

	/// <summary>
	/// A standing spot more than this much under the level being followed is a
	/// destination, not a fall to pass.
	/// </summary>
	public const float DropPassed = 6f;

	public static float Wrap(float angle)
	{
		while (angle > MathF.PI) angle -= MathF.PI * 2;
		while (angle < -MathF.PI) angle += MathF.PI * 2;
		return angle;
	}

	/// <summary>
	/// Zero yaw faces +X; a target at +Z from here gives pi/2.
	/// </summary>
	public static float YawTo(Vector3 from, Vector3 to) => MathF.Atan2(to.Z - from.Z, to.X - from.X);

	public static float PitchTo(Vector3 eye, Vector3 at)
	{
		float flat = MathF.Sqrt((at.X - eye.X) * (at.X - eye.X) + (at.Z - eye.Z) * (at.Z - eye.Z));
		// The floor on the flat distance keeps a target straight overhead at about plus or minus
		// pi/2, not undefined.
		return MathF.Atan2(at.Y - eye.Y, MathF.Max(flat, 0.001f));
	}

	/// <summary>
	/// The pixels that turn the view a frame's worth toward the target: whole
	/// ones, because movement is applied as ints. Anything under a pixel but
	/// over the threshold moves by one and recomputes next frame.
	/// </summary>
	public static Vector2 Look(float yawError, float pitchError, float dt, float maxRate = 12.0f)
	{
		// At least 0.02 rad per frame, so a tiny dt still turns; at 60 fps and 12 rad/s a step is
		// 0.2 rad.
		float maxStep = MathF.Max(maxRate * MathF.Max(dt, 0.001f), 0.02f);
		float turn = Math.Clamp(Wrap(yawError), -maxStep, maxStep);
		float pitch = Math.Clamp(pitchError, -maxStep, maxStep);
		// Pitch is negated because screen Y grows downward.
		return new(Pixels(turn), Pixels(-pitch));
	}

	private static float Pixels(float radians)
	{
		float px = MathF.Round(radians / MouseSensitivity);
		// Errors above a quarter pixel, 0.000625 rad, still move one count so the view never
		// stalls just short.
		if (px == 0 && MathF.Abs(radians) > MouseSensitivity / 4f) return MathF.Sign(radians);
		return px;
	}

	/// <summary>
	/// The -1..1 helm that brings the speed onto a line moving at lineSpeed,
	/// closing the error over a quarter second with damping added back.
	/// </summary>
	public static float Helm(float error, float lineSpeed, float speed, float acceleration, float damping)
	{
		const float HalfLife = 0.25f;
		// Example with no damping: line 2, error 1, speed 3 gives (2+2.2-3)/0.25 = 4.8; at
		// acceleration 10 that is 0.48.
		return Math.Clamp(((lineSpeed + 2.2f * error - speed) / HalfLife + damping * speed) / MathF.Max(acceleration, 1.0f), -1f, 1f);
	}

	public static bool OnTarget(float yawError, float pitchError, float yawTolerance = 0.12f, float pitchTolerance = 0.25f)
		=> MathF.Abs(Wrap(yawError)) <= yawTolerance && MathF.Abs(pitchError) <= pitchTolerance;

	/// <summary>
	/// Which path point to steer to: the first node along the route from
	/// <paramref name="from"/> that is out of reach or off the level being
	/// followed, stepping past drops of up to 6 blocks below that level.
	/// NeedsLevel says the target rises more than <paramref name="stepUp"/>.
	/// </summary>
	public static (int Target, bool NeedsLevel) Waypoint(IReadOnlyList<Vector3> route, int from, Vector3 feet, float reach, float stepUp, float level = float.PositiveInfinity)
	{
		// An empty route clamps to 0, skips the loop, and returns (0, false) before any indexing.
		int target = Math.Clamp(from, 0, Math.Max(0, route.Count - 1));
		while (target < route.Count - 1)
		{
			float dx = route[target].X - feet.X, dz = route[target].Z - feet.Z;
			if (dx * dx + dz * dz > reach * reach) break;
			// A node below the level but within a 6-block drop is stepped past.
			if (route[target].Y < feet.Y - level && feet.Y - route[target].Y <= 6f) { target++; continue; }
			// The standing spot is on the promised level, so keep stepping past it.
			if (MathF.Abs(route[target].Y - feet.Y) > level) break;
			target++;
		}
		if (route.Count == 0) return (0, false);
		return (target, route[target].Y - feet.Y > stepUp);
	}

	/// <summary>
	/// What a target's height means for the walk that wants it.
	/// </summary>
	public static FoeReach ReachOf(float flat, float dy, float reach, float vertical)
	{
		// Height is judged before distance, so a foe far overhead is Above, not TooFar.
		if (dy < -vertical) return FoeReach.Below;
		if (dy > vertical) return FoeReach.Above;
		// Half again beyond reach still counts as in reach.
		return flat <= reach * 1.5f ? FoeReach.InReach : FoeReach.TooFar;
	}

	public enum FoeReach { InReach, TooFar, Below, Above }

	/// <summary>
	/// Where a door leg stands: the point behind the site at the given depth when
	/// the body is near the line, otherwise the standoff point in front of it.
	/// Null when the body is already behind the site. Returns the point, the
	/// depth the crossing is checked to, and whether it is the backed line.
	/// </summary>
	public static (Vector3 Point, float Depth, bool Backed)? DoorLeg(Vector3 feet, Vector3 site, Vector3 outward, float standoff, float depth)
	{
		Vector3 rel = new(feet.X - site.X, 0, feet.Z - site.Z);
		float along = rel.X * outward.X + rel.Z * outward.Z;
		float lateral = MathF.Abs(rel.X * -outward.Z + rel.Z * outward.X);
		// Already behind the site and within 3 m of its line: no leg is needed.
		if (along < -0.5f && lateral < 3) return null;
		Vector3 line = new(site.X - outward.X * depth, site.Y, site.Z - outward.Z * depth);
		Vector3 nearPoint = new(site.X + outward.X * standoff, site.Y, site.Z + outward.Z * standoff);
		// Near the line and in front within standoff plus 2.8 m, it aims straight for the backed
		// point.
		if (lateral < 1.8f && along > 0.4f && along < standoff + 2.8f)
			return (line, 1.4f, true);
		// Right on the line at or just past the site, it also commits to the backed point.
		if (lateral < 1f && along <= 0.4f) return (line, 1.4f, true);
		return (nearPoint, 1.6f, false);
	}

	/// <summary>
	/// Detects stalls: how many whole windows (1 s each) the body has covered
	/// less than a quarter of its pace. Progress resets the count. Judged by
	/// position rather than physics speed.
	/// </summary>
	public sealed class StallWatch
	{
		public const float Window = 1.0f;
		public const float Share = 0.25f;
		private Vector3 _from;
		private float _age;
		private bool _started;
		public int Stage { get; private set; }
		public float StuckSeconds => Stage * Window;

		public void Reset() { _started = false; Stage = 0; _age = 0; }

		/// <summary>Whether this frame closed another halted window.</summary>
		public bool Update(Vector3 feet, bool walking, float pace, float dt)
		{
			if (!walking) { Reset(); return false; }
			if (!_started) { _started = true; _from = feet; _age = 0; return false; }
			_age += dt;
			if (_age < Window) return false;
			float dx = feet.X - _from.X, dz = feet.Z - _from.Z;
			// With pace 4 m/s, less than 1 m covered in a 1 s window counts as halted.
			bool halted = MathF.Sqrt(dx * dx + dz * dz) < pace * Window * Share;
			// Each window starts from where the last ended, so slow creeping is not added up
			// across windows.
			_from = feet;
			_age = 0;
			if (!halted) { Stage = 0; return false; }
			Stage++;
			return true;
		}
	}
}
