/*
 * Checks landing sounds and the landing hunch, and checks the pitch that
 * SwingContact.SeekPitchFrom picks against a brute-force scan. Each landing case builds a Yard
 * fixture and runs it for a set number of frames through Fly (or frame by frame). It then reads
 * touchdowns, `land` thumps and hunches from the result or from the Recorder's list of played
 * sounds. Sfx.Override is swapped for that Recorder and restored in a finally block, so early
 * failure returns leave the sound sink as it was. A failure returns Say's message, and a "FLOOR:"
 * prefix marks a fixture that did not reach the condition under test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
	/// <summary>
	/// Runs six groups of landing scenarios and returns true only if every one passes; each passing
	/// case adds a summary line, and the lines are printed together at the end.
	/// </summary>
	private static bool RealLandingsSoundAndHunch()
	{
		// Read once and shared by all groups: ledge falls must stay in the air longer than this,
		// and the step-down cases must stay under it.
		float grace = CombatTuning.Current.SwingAirGraceSeconds;
		var played = new Recorder();
		ISoundSink? previous = Sfx.Override;
		// Saved alongside Override so that the finally block puts both Sfx overrides back,
		// whatever the scenarios changed.
		float? leadPrevious = Sfx.LeadOverride;
		var lines = new List<string>();
		ItemDefinition sword = Weapon("stone_shortsword");
		try
		{
			// Set inside the try so that the finally block restores the sink even when a check
			// returns early.
			Sfx.Override = played;
			// Real falls: a jump and two ledges, each one touchdown with one thump and one hunch.
			foreach ((string what, IVoxelSource world, int jumpFrame, Vector3? walk) in new (string, IVoxelSource, int, Vector3?)[]
			{
				("a jump", new DropWorld(int.MaxValue, 0, 0), 5, null),
				("a ledge four blocks high", new DropWorld(202, 4, 0), -1, Vector3.UnitX),
				("a ledge six blocks high", new DropWorld(202, 6, 0), -1, Vector3.UnitX),
			})
			{
				// A jumpFrame of -1 never equals a frame index, so the jump predicate never fires
				// and the ledge cases leave the ground only by walking along +X.
				using (var yard = new Yard(sword, world, null))
				{
					Flown flight = Fly(yard, played, 150, f => f == jumpFrame, walk, null);
					if (flight.Landings.Count != 1) return Say($"FLOOR: {what}: the body touched down {flight.Landings.Count} times");
					Touchdown touchdown = flight.Landings[0];
					if (touchdown.SpeedIn < 3f) return Say($"FLOOR: {what}: it came in at {touchdown.SpeedIn:0.0} m/s, under the 3 m/s the thump is for");
					// The air-time floor applies only to the ledges (jumpFrame < 0); the jump case
					// is not held to it.
					if (touchdown.AirSeconds < grace && jumpFrame < 0) return Say($"FLOOR: {what}: it was off the ground for {touchdown.AirSeconds:0.000} s, under the air's grace {grace:0.000} s");
					// The thump count on the touchdown catches a double play on the landing frame;
					// the flight-wide counts below catch thumps or hunches on any other frame.
					if (touchdown.Thumps != 1) return Say($"{what}: the touchdown (frame {touchdown.Frame}, {touchdown.AirSeconds:0.00} s in the air at {touchdown.SpeedIn:0.0} m/s) played `land` {touchdown.Thumps} times - once");
					if (!touchdown.Hunched) return Say($"{what}: the touchdown (frame {touchdown.Frame}, at {touchdown.SpeedIn:0.0} m/s) started no hunch");
					if (flight.Thumps != 1 || flight.Hunches != 1) return Say($"{what}: {flight.Thumps} thumps and {flight.Hunches} hunches over the whole flight - one of each, on the landing");
					lines.Add($"{what}: {touchdown.AirSeconds:0.00} s up, in at {touchdown.SpeedIn:0.0} m/s, one thump and one hunch");
				}
			}

			// Steps down within the air's grace: no thump, no hunch.
			foreach ((string what, IVoxelSource world) in new (string, IVoxelSource)[]
			{
				("a block down a ledge", new DropWorld(202, 1, 0)),
				("a stair every 6 voxels, a block each", new DropWorld(int.MaxValue, 0, 6)),
				("a stair every 3 voxels, a block each", new DropWorld(int.MaxValue, 0, 3)),
			})
			{
				using (var yard = new Yard(sword, world, null))
				{
					// Walks +X for 240 frames with no jump, so every touchdown comes from stepping
					// off an edge.
					Flown steps = Fly(yard, played, 240, null, Vector3.UnitX, null);
					if (steps.Landings.Count == 0) return Say("FLOOR: " + what + ": the body never left the ground");
					float slowest = steps.Landings.Min(d => d.SpeedIn);
					// The floor is 3.2 m/s rather than 3 so that the slowest step is clearly over
					// the thump speed; any silence must then come from the air grace, not from a
					// slow arrival.
					if (slowest < 3.2f) return Say($"FLOOR: {what}: the slowest step came in at {slowest:0.0} m/s - the fixture is under the 3 m/s the grace is to silence");
					float longest = steps.Landings.Max(d => d.AirSeconds);
					// If any step stays airborne for the grace or longer, the fixture is a fall,
					// not a step, and the silence check would prove nothing.
					if (longest >= grace) return Say($"FLOOR: {what}: a step was off the ground {longest:0.000} s - not within the air's grace ({grace:0.000} s)");
					if (steps.Thumps != 0)
					{
						return Say($"{what}: {steps.Thumps} thump(s) over {steps.Landings.Count} steps down ({steps.Landings.Min(d => d.AirSeconds):0.000}-{longest:0.000} s in the air, {slowest:0.0}-{steps.Landings.Max(d => d.SpeedIn):0.0} m/s) - a step down is no landing");
					}
					if (steps.Hunches != 0) return Say($"{what}: {steps.Hunches} hunch(es) over {steps.Landings.Count} steps down - a step down is no landing");
					lines.Add($"{what}: {steps.Landings.Count} step(s) of {steps.Landings.Min(d => d.AirSeconds):0.000}-{longest:0.000} s at {slowest:0.0}-{steps.Landings.Max(d => d.SpeedIn):0.0} m/s, silent");
				}
			}

			// A plunge into water is a splash, not a landing.
			using (var yard = new Yard(sword, new Lake(), 24f))
			{
				// The third Yard argument is the drop height, 24 m here, matching the summary
				// line.
				Flown plunge = Fly(yard, played, 240, null, null, null);
				if (plunge.Landings.Count == 0) return Say("FLOOR: the body fell into the lake and never touched the bed");
				float fastest = plunge.Landings.Max(d => d.SpeedIn);
				// Drag in the water may slow the body, so the bed touchdown must still exceed 3.2
				// m/s; otherwise silence could come from speed alone.
				if (fastest < 3.2f) return Say($"FLOOR: the body touched the bed at {fastest:0.0} m/s at the most - the drag stopped it, the fixture is not over the thump's 3 m/s");
				if (plunge.Thumps != 0 || plunge.Hunches != 0) return Say($"a body that came down into a lake at {fastest:0.0} m/s thumped {plunge.Thumps} and hunched {plunge.Hunches} times - a landing in water is a splash");
				lines.Add($"a plunge from 24 m into a lake: touched the bed at {fastest:0.0} m/s, silent");
			}

			// A rider's fall is silent.
			using (var yard = new Yard(sword, null, 6f))
			{
				// Riding is set before the first frame, so the whole 6 m fall happens mounted.
				yard.Player.Riding = true;
				Flown ride = Fly(yard, played, 120, null, null, null);
				if (ride.Landings.Count != 1) return Say($"FLOOR: the rider touched down {ride.Landings.Count} times");
				if (ride.Landings[0].SpeedIn < 3f) return Say($"FLOOR: the rider came in at {ride.Landings[0].SpeedIn:0.0} m/s");
				if (ride.Thumps != 0 || ride.Hunches != 0) return Say($"a rider's touchdown at {ride.Landings[0].SpeedIn:0.0} m/s thumped {ride.Thumps} and hunched {ride.Hunches} times");
				lines.Add($"a rider's fall at {ride.Landings[0].SpeedIn:0.0} m/s: silent");
			}

			// A dodge's landing, with and without its clip, makes no thump and no hunch.
			foreach (bool clip in new[] { true, false })
			{
				using (var yard = new Yard(sword, null, null))
				{
					bool took = false;
					// The callback acts only on frame 0. It tries the dodge, and in the no-clip
					// case it stops the animation at once, so both paths are run. `took` is
					// captured by the closure and checked after Fly returns.
					Flown dodge = Fly(yard, played, 60, null, null, (y, f) =>
					{
						if (f != 0) return;
						took = y.Player.TryDodge(Vector3.Zero, 0f, false);
						if (!clip) y.Player.Animation.Stop();
					});
					if (!took) return Say("FLOOR: the dodge was refused");
					if (dodge.Landings.Count != 1) return Say($"FLOOR: the dodge touched down {dodge.Landings.Count} times");
					Touchdown touchdown = dodge.Landings[0];
					// The touchdown must happen while the dodge is still active; otherwise the
					// case never reaches the dodge's landing rule.
					if (!touchdown.Dodging) return Say($"FLOOR: the dodge was over before it touched down (frame {touchdown.Frame}) - the fixture does not reach the guard");
					if (touchdown.SpeedIn < 3f) return Say($"FLOOR: the dodge came in at {touchdown.SpeedIn:0.0} m/s");
					if (touchdown.Thumps != 0 || dodge.Thumps != 0)
					{
						return Say($"the dodge's landing ({(clip ? "with" : "without")} its clip) played `land` {touchdown.Thumps} times here and {dodge.Thumps} in all - a dodge's landing makes no thump (it came in at {touchdown.SpeedIn:0.0} m/s)");
					}
					if (touchdown.Hunched || dodge.Hunches != 0)
					{
						return Say("the dodge's landing (" + (clip ? "with" : "without") + " its clip) started the hunch: its flip has its own landing");
					}
					// Only the clip case adds a summary line, so the two runs print once.
					if (clip) lines.Add($"a dodge's landing, {touchdown.SpeedIn:0.0} m/s: no thump, no hunch");
				}
			}

			// A move that holds the body thumps once on landing and draws no hunch.
			using (var yard = new Yard(sword, null, 6f))
			{
				Flown move = Fly(yard, played, 120, null, null, (y, f) =>
				{
					if (f == 0)
					{
						// A missing groundslam clip throws instead of returning false; the
						// exception leaves the test, and the finally block still restores Sfx.
						y.Player.Animation.Start(AnimationLibrary.TryGet("groundslam") ?? throw new InvalidOperationException("no groundslam clip"), null);
					}
				});
				if (move.Landings.Count != 1) return Say($"FLOOR: the move's flight touched down {move.Landings.Count} times");
				Touchdown touchdown = move.Landings[0];
				// Held must still be true at touchdown, or the landing is an ordinary one and the
				// move's rule is not exercised.
				if (!touchdown.Held) return Say("FLOOR: the move's clip was over before the body touched down - the fixture does not reach the guard");
				if (touchdown.Thumps != 1 || move.Thumps != 1) return Say($"a move's landing played `land` {touchdown.Thumps} times here and {move.Thumps} in all - one");
				// A held move expects exactly one thump but no hunch, unlike the plain fall, which
				// expects one of each.
				if (touchdown.Hunched || move.Hunches != 0) return Say("a move's landing started the hunch - the move owns the body until it is done");
				lines.Add($"a move's landing, {touchdown.SpeedIn:0.0} m/s: one thump, no hunch");
			}
		}
		finally
		{
			Sfx.Override = previous;
			Sfx.LeadOverride = leadPrevious;
		}

		// Each summary line is indented four spaces; nothing is printed if any case failed.
		Console.WriteLine("    " + string.Join("\n    ", lines));
		return true;
	}

	/// <summary>
	/// Walks a grid of 3 hand heights × 3 depths × 2 floors × 2 shapes × 3 anchors (108 cases). For
	/// each case it finds the expected pitch by stepping 0.0017 rad at a time from the anchor with
	/// LowestOf, and compares that with SeekPitchFrom. Two fine sweeps of the hand height then
	/// check that the pitch does not jump.
	/// </summary>
	private static bool SeekPitchIsTheRule()
	{
		int shapesChecked = 0, droppedWay = 0;
		foreach (float hand in new[] { 0.70f, 1.0f, 1.4f })
		{
			foreach (float depth in new[] { 0.9f, 1.5f, 2.2f })
			{
				foreach (float floor in new[] { -0.06f, 0f })
				{
					foreach (bool twoLobed in new[] { false, true })
					{
						foreach (float anchor in new[] { -2.4f, -2f, 2.4f })
						{
							(float X, float Height)[] solid = twoLobed
								? new[] { (-0.30f, 0f), (depth, 0f), (depth, 0.55f), (depth - 0.25f, 0.55f), (depth - 0.25f, 0f) }
								: new[] { (-0.20f, 0f), (depth, 0f), (depth * 0.25f, 0.09f), (depth * 0.25f, -0.09f), (depth * 0.97f, 0.04f) };
							// The headed shape has a block at its far end rising 0.55 m on one
							// side of the axis; the plain shape is a thin blade whose widest
							// points, at ±0.09 m, sit a quarter of the way along.
							string where = $"a {(twoLobed ? "headed" : "plain")} weapon {depth:0.0} m from a hand {hand:0.0} m up, floor {floor:0.00}, anchor {anchor:0.0}";
							float pitch = SwingContact.SeekPitchFrom(hand, solid, anchor, floor);
							float lowest = LowestOf(hand, solid, pitch);
							float lowestAtAnchor = LowestOf(hand, solid, anchor) - floor;
							// Informed means the lowest point at the anchor is above the floor.
							// The scan then moves the way the lowest point drops and expects a
							// crossing of floor plus soft lift. Otherwise the solid is already at
							// or through the floor, and the scan moves the way it rises and looks
							// for the sign change.
							bool informed = lowestAtAnchor > 0f;
							float dipAhead = LowestOf(hand, solid, anchor + 0.0017f) - floor;
							float dipBehind = LowestOf(hand, solid, anchor - 0.0017f) - floor;
							// Direction is picked by probing one step each side. For example, when
							// informed with dipAhead 0.10 and dipBehind 0.12, step is +1, toward
							// the lower side.
							float step = informed ? (dipAhead < dipBehind ? 1f : -1f) : dipAhead > dipBehind ? 1f : -1f;
							float back = lowestAtAnchor;
							float rootCrossing = float.NaN;
							float rootTurn = float.NaN;
							float rootTurnPitch = float.NaN;
							// Scans up to π away (about 1848 steps). When not informed it stops at
							// the first change of side of the floor. It also stops where the trend
							// reverses, keeping the value and pitch from the previous step as the
							// turning point.
							for (float d = 0.0017f; d < MathF.PI; d += 0.0017f)
							{
								float lowestNow = LowestOf(hand, solid, anchor + step * d) - floor;
								if (!informed && lowestNow <= 0f != back <= 0f)
								{
									rootCrossing = anchor + step * d;
									break;
								}
								// A turn is the lowest point rising again when informed, and
								// falling again when not.
								if (informed ? lowestNow > back : lowestNow < back)
								{
									rootTurn = back;
									rootTurnPitch = anchor + step * (d - 0.0017f);
									break;
								}
								back = lowestNow;
							}
							float zero = 0f;
							if (informed)
							{
								if (float.IsNaN(rootTurn)) return Say($"FLOOR: {where}: the scan found no turn in half a turn");
								// The expected lift comes from the turn's depth. The second scan
								// then finds the first pitch, no further than one step past the
								// turn, at which the lowest point reaches the floor plus that
								// lift.
								zero = SwingContact.SeekSoftLift(rootTurn);
								back = lowestAtAnchor;
								for (float d = 0.0017f; d <= MathF.Abs(rootTurnPitch - anchor) + 1.7e-3f; d += 0.0017f)
								{
									if (LowestOf(hand, solid, anchor + step * d) - floor - zero <= 0f)
									{
										rootCrossing = anchor + step * d;
										break;
									}
								}
							}
							if (!float.IsNaN(rootCrossing))
							{
								// Tolerances: 1e-3 m is one millimetre of height, and 0.0034 rad
								// is two scan steps of pitch.
								if (MathF.Abs(lowest - floor - zero) > 1e-3f)
								{
									return Say($"{where}: the lowest solid point is {lowest:0.0000} m at the pitch returned; the floor is {floor:0.000} m and the lift {zero * 1000f:0.0} mm");
								}
								if (MathF.Abs(pitch - rootCrossing) > 0.0034f)
								{
									return Say($"{where}: the way from the anchor first stands the lift over the floor at {rootCrossing:0.000}; the pitch returned is {pitch:0.000}");
								}
								if (anchor < 0f && MathF.Sin(pitch) > 0.05f)
								{
									return Say($"{where}: the blade pointing {anchor:0.0} (forward-down) is swung to {pitch:0.000}, behind the body");
								}
								// When the turn reaches more than 6 cm below the floor, the lift
								// must be no more than a millimetre.
								if (informed && rootTurn < -0.06f && zero > 1e-3f)
								{
									return Say($"{where}: the floor is {-rootTurn:0.000} m inside the turn's reach, and the lowest point is still lifted {zero * 1000f:0.0} mm");
								}
							}
							else
							{
								// With no crossing, an informed case is a fixture failure. An
								// uninformed one must instead return the turning point itself,
								// both in pitch and in height off the floor.
								if (informed) return Say($"FLOOR: {where}: the scan never stood the lift ({zero:0.0000} m) over the floor before its turn ({rootTurn:0.0000} m off)");
								if (float.IsNaN(rootTurn)) return Say($"FLOOR: {where}: the scan found neither a crossing nor a turn");
								if (MathF.Abs(lowest - floor - rootTurn) > 1e-3f || MathF.Abs(pitch - rootTurnPitch) > 0.0034f)
								{
									return Say($"{where}: the way toward the floor turns at {rootTurnPitch:0.000} ({rootTurn:0.0000} m off the floor) before it gets there; the pitch returned is {pitch:0.000} ({lowest - floor:0.0000} m off)");
								}
							}
							// Counts cases whose way turns while still above the floor; the final
							// result needs at least one of them.
							if (informed && rootTurn > 0f)
							{
								droppedWay++;
								// Under LowestOf, cos(pitch) = -1 means the blade's length points
								// straight down; for a plain blade the hand is more than 6 cm too
								// high for, only that pitch passes.
								if (rootTurn > 0.06f && !twoLobed && MathF.Abs(MathF.Cos(pitch) + 1f) > 1e-3f)
								{
									return Say($"{where}: a plain blade the hand is well too high for is not pointed straight down ({pitch:0.000})");
								}
							}
							// Uses the anchor's own lowest point as the floor, so the pitch must
							// come back exactly equal to the anchor, with no tolerance.
							if (SwingContact.SeekPitchFrom(hand, solid, anchor, LowestOf(hand, solid, anchor)) != anchor)
							{
								return Say($"{where}: a pitch whose lowest point is already at the floor is moved");
							}
							shapesChecked++;
						}
					}
				}
			}
		}
		// A plain blade, the hand rising a millimetre at a time through the edge of reach: the pitch must not flip.
		(float X, float Height)[] armSolid = { (-0.2f, 0f), (1.5f, 0f), (0.4f, 0.09f), (0.4f, -0.09f) };
		float armPrevious = float.NaN;
		float flipLow = 0f, flipHand = 0f;
		// Keeps the largest change in pitch between neighbouring hand heights 1 mm apart; over
		// 0.02 rad counts as a flip.
		for (float hand = 0.85f; hand < 1.75f; hand += 0.001f)
		{
			float pitch = SwingContact.SeekPitchFrom(hand, armSolid, -2.4f, -0.06f);
			if (!float.IsNaN(armPrevious) && MathF.Abs(pitch - armPrevious) > flipLow)
			{
				flipLow = MathF.Abs(pitch - armPrevious);
				flipHand = hand;
			}
			armPrevious = pitch;
		}
		if (flipLow > 0.02f) return Say($"the pitch steps {flipLow:0.000} rad for a millimetre of the hand's height at {flipHand:0.000} m - it flips");
		// A two-lobed silhouette, the hand rising 0.1 mm at a time across its near root: the pitch must not jump to the other lobe.
		(float X, float Height)[] straddlingRoot = { (-0.2f, 0f), (0.9f, 0f), (0.8f, 0.9f), (0.3f, 0.2f) };
		float prev2 = float.NaN;
		float jump = 0f, at2 = 0f;
		// The sweep starts at RigFacing and rises 0.1 mm per step to 1.1 m; the largest step over
		// 0.05 rad fails below, which happens after the summary has already been printed.
		for (float hand = RigFacing; hand < 1.1f; hand += 0.0001f)
		{
			float pitch = SwingContact.SeekPitchFrom(hand, straddlingRoot, -3.5f, -0.06f);
			if (!float.IsNaN(prev2) && MathF.Abs(pitch - prev2) > jump)
			{
				jump = MathF.Abs(pitch - prev2);
				at2 = hand;
			}
			prev2 = pitch;
		}
		Console.WriteLine("    " + shapesChecked + " shapes (" + droppedWay + " too short for the floor on their way): the pitch is the first on the way from the anchor at which the lowest solid point is on the floor (to a millimetre), on the anchor's side, else the way's turning point (where it floats, the soft lift over the floor: nothing deep in reach), the identity where it is there; the hand rising 1 mm at a time through the edge of reach turns a plain blade by at most " + flipLow.ToString("0.0000") + " rad (at " + flipHand.ToString("0.000") + " m), and 0.1 mm at a time a two-lobed silhouette across its near root running out by at most " + jump.ToString("0.0000") + " rad (at a hand " + at2.ToString("0.000") + " m up)");
		if (jump > 0.05f) return Say($"the two-lobed silhouette's pitch steps {jump:0.000} rad for 0.1 mm of the hand's height at {at2:0.000} m - it jumps to the other lobe");
		// Passes only if all 108 grid cases ran and at least one had a way that turned above the
		// floor.
		return shapesChecked == 3 * 3 * 2 * 2 * 3 && droppedWay > 0;
	}

	/// <summary>
	/// Rotates each silhouette point by the pitch and returns the lowest height, hand + x·cos +
	/// height·sin. For example, hand 1.0, point (1.5, 0) at pitch π gives 1.0 − 1.5 = −0.5. An
	/// empty silhouette returns float.MaxValue.
	/// </summary>
	internal static float LowestOf(float hand, (float X, float Height)[] solid, float pitch)
	{
		float c = MathF.Cos(pitch);
		float s = MathF.Sin(pitch);
		float lowest = float.MaxValue;
		foreach ((float x, float height) in solid)
		{
			lowest = MathF.Min(lowest, hand + x * c + height * s);
		}

		return lowest;
	}

	/// <summary>
	/// For each of the four weapons, runs a plain 6 m drop and then a smash from the same height,
	/// each in its own Yard. The recorded sound list is cleared before each run, so every count
	/// covers that run only.
	/// </summary>
	private static bool TheSmashLandsOnce()
	{
		var played = new Recorder();
		ISoundSink? previous = Sfx.Override;
		float? leadPrevious = Sfx.LeadOverride;
		int checkedCount = 0;
		try
		{
			Sfx.Override = played;
			foreach ((string name, _) in FourWeapons)
			{
				ItemDefinition weapon = Weapon(name);
				// A plain fall: one landing, one thump, one hunch, and no smash thud.
				using (var yard = new Yard(weapon, null, 6f))
				{
					played.Played.Clear();
					Flown fall = Fly(yard, played, 100, null, null, null);
					if (fall.Landings.Count != 1 || fall.Thumps != 1 || fall.Hunches != 1)
					{
						return Say($"FLOOR: {name}: a plain 6 m drop touched down {fall.Landings.Count} times with {fall.Thumps} thumps and {fall.Hunches} hunches - one of each");
					}

					if (played.Played.Contains("smash_thud"))
					{
						return Say($"{name}: a plain 6 m drop played the smash's thud");
					}
				}

				// The smash from the same height: the landing frame plays the body's `land`, the impact's
				// `hit_hard` and the ground's `smash_thud` (2026-10-04) once each, none of it twice, and the
				// hunch is drawn for no frame of it.
				using (var yard = new Yard(weapon, null, 6f))
				{
					played.Played.Clear();
					// Press is called once before the first frame to start the smash from the 6 m
					// drop.
					yard.Press();
					int impactedAt = -1, handDown = 0;
					for (int f = 0; f < 140; f++)
					{
						// Counts are taken before each frame, so the differences after the frame
						// give what that frame alone played; they are checked on the first frame
						// at which Impacts reaches 1.
						int landsBefore = played.Played.Count(s => s == "land");
						int hitsBefore = played.Played.Count(s => s == "hit_hard");
						int thudsBefore = played.Played.Count(s => s == "smash_thud");
						yard.Frame(Frame60, true, false, null, null, false, false);
						// Counts frames drawn with the `land` clip; any such frame under the smash
						// fails the run.
						if (yard.Player.Animation.Is("land"))
						{
							handDown++;
						}

						if (yard.Impacts == 1 && impactedAt < 0)
						{
							impactedAt = f;
							int lands = played.Played.Count(s => s == "land") - landsBefore;
							int hits = played.Played.Count(s => s == "hit_hard") - hitsBefore;
							int thuds = played.Played.Count(s => s == "smash_thud") - thudsBefore;
							if (lands != 1) return Say($"{name}: the smash's landing frame played `land` {lands} times - the body's own thump, once");
							if (hits != 1) return Say($"{name}: the smash's landing frame played `hit_hard` {hits} times - the impact's own blow, once");
							if (thuds != 1) return Say($"{name}: the smash's landing frame played `smash_thud` {thuds} times - the ground's thud (2026-10-04), once, with the blow");
						}
					}

					if (impactedAt < 0)
					{
						return Say($"FLOOR: {name}: the smash never landed");
					}

					// Totals over all 140 frames must also be one each, which catches a second
					// play on any frame after the impact.
					int totalLands = played.Played.Count(s => s == "land");
					int totalHits = played.Played.Count(s => s == "hit_hard");
					int totalThuds = played.Played.Count(s => s == "smash_thud");
					if (totalLands != 1) return Say($"{name}: the smash played `land` {totalLands} times in all - one thump, not two");
					if (totalHits != 1) return Say($"{name}: the smash played `hit_hard` {totalHits} times in all - once");
					if (totalThuds != 1) return Say($"{name}: the smash played `smash_thud` {totalThuds} times in all - once");
					if (handDown != 0)
					{
						return Say($"{name}: the landing hunch was drawn for {handDown} frames under the smash - the landing is the impact, drawn from its own keys");
					}

					checkedCount++;
				}
			}
		}
		finally
		{
			Sfx.Override = previous;
			Sfx.LeadOverride = leadPrevious;
		}

		// Printed only after all weapons pass; checkedCount counts the smashes that got through
		// every check.
		Console.WriteLine($"    {checkedCount} smashes from a 6 m drop: the landing frame plays the body's `land` once, the impact's `hit_hard` once and the ground's `smash_thud` once (2026-10-04), no hunch for a frame of it; the same drop with no smash thumps once and hunches once");
		return true;
	}
}
