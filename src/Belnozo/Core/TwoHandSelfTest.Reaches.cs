/*
 * Builds frame-by-frame character states and rig poses for self-tests of two-handed weapons.
 * Frames assembles named sequences from three rest states followed by local Windup, Strike and
 * Raise helpers, which share the kit, the walk, the tuning, the swing set and the chain length.
 * Reaching and ReachingWithPose step a weapon over 27 frames times perFrame, advancing the walk
 * phase at each step. GroundedBackCarries samples stand and walk poses of back-carried two-handers
 * to find solid pieces that come near the floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core
{
	public static partial class TwoHandSelfTest
	{
		/// <summary>
		/// A two-hander's named frame sequences: each blow from the carry and home, the whole
		/// chain and home, a chained blow and fresh blows cut by the guard, guards raised into a
		/// blow's lead-out, and the raise itself.
		/// </summary>
		private static IEnumerable<(string, List<CharacterState>)> Frames(Kit kit, float walk)
		{
			var tuning = CombatTuning.Current;
			var set = kit.Set;
			// The chain length bounds every strike loop below, and each strike index is mapped to
			// a blow through BlowAt.
			int length = SwingSets.ChainLength(set, tuning);

			for (int strike = 0; strike < length; strike++)
			{
				int at = SwingSets.BlowAt(set, strike, length);
				var carry = Windup(strike, null);
				carry.AddRange(Strike(at, 1f, tuning.SwingLeadSecondsTwoHand, false, null));
				// The rest states are inserted at index 0 after the windup and strike are built,
				// so every sequence opens from the carry.
				carry.InsertRange(0, Enumerable.Repeat(StateOf(kit, new SwingCue(), walk, false, 0f, 0f, 0f, false), 3));
				yield return ($"{Name(set, at)} from the carry and home", carry);
			}

			{
				var chain = Enumerable.Repeat(StateOf(kit, new SwingCue(), walk, false, 0f, 0f, 0f, false), 3).ToList();
				int previous = -1;
				for (int strike = 0; strike < length; strike++)
				{
					chain.AddRange(Windup(strike, previous >= 0 ? previous : null));
					// After the loop, previous holds the last strike's blow, so the closing Strike
					// plays the chain's final blow.
					previous = SwingSets.BlowAt(set, strike, length);
				}
				chain.AddRange(Strike(previous, 1f, tuning.SwingLeadSecondsTwoHand, false, null));
				yield return ("the whole chain and home", chain);
			}

			{
				int first = SwingSets.BlowAt(set, 0, length);
				int second = SwingSets.BlowAt(set, 1, length);
				var chained = Enumerable.Repeat(StateOf(kit, new SwingCue(), walk, false, 0f, 0f, 0f, false), 3).ToList();
				chained.AddRange(Windup(0, null));
				// Only the first 14 windup frames of the second blow are kept; the cut's reached
				// value of 13.5 over that windup's frame count marks the middle of the last kept
				// frame, for example 0.45 for a 30-frame windup.
				chained.AddRange(Enumerable.Take(Windup(1, first), 14));
				chained.AddRange(Strike(second, 13.5f / (int)MathF.Ceiling(60f * SwingSets.Tempo(set, 1, tuning)), tuning.SwingCutLeadSeconds, true, first));
				yield return ("a chained blow cut by the guard", chained);
			}

			foreach (int frame in new[] { 2, 5, 9 })
			{
				int at = SwingSets.BlowAt(set, 0, length);
				var cut = Enumerable.Repeat(StateOf(kit, new SwingCue(), walk, false, 0f, 0f, 0f, false), 3).ToList();
				var windup = Windup(0, null);
				cut.AddRange(Enumerable.Take(windup, frame));
				// Reached marks the middle of the last kept frame: cutting at frame 5 of a
				// 30-frame windup gives 5.5 / 30, about 0.183.
				cut.AddRange(Strike(at, (frame + 0.5f) / windup.Count, tuning.SwingCutLeadSeconds, true, null));
				yield return ($"a fresh blow cut by the guard at frame {frame}", cut);
			}

			foreach (float into in new[] { 0f, 0.1f })
			{
				int at = SwingSets.BlowAt(set, 0, length);
				float lead = tuning.SwingLeadSecondsTwoHand;
				var beats = Enumerable.Repeat(StateOf(kit, new SwingCue(), walk, false, 0f, 0f, 0f, false), 3).ToList();
				beats.AddRange(Windup(0, null));
				int last = (int)MathF.Ceiling((lead + ApproachTripwireMetres) * 60f);
				for (int n = 0; n < last; n++)
				{
					float now = n / 60f;
					// With into at 0, every frame takes the guard branch; with 0.1, frames before
					// 0.1 s keep the plain lead-out.
					float remaining = now - into;
					if (remaining < 0f)
					{
						beats.Add(StateOf(kit, LeadCue(set, at, 1f, now, lead, 1f, default, 0f), walk, false, 0f, 0f, 0f, false));
					}
					else
					{
						// The 0.0001 floor keeps the reached value above zero while the guard is
						// just starting to rise.
						float uncut = MathF.Max(0.0001f, Smooth(remaining / tuning.GuardRaiseSeconds));
						var cue = LeadCue(set, at, 1f, now, lead, uncut, default, 0f);
						cue = cue with { GuardHeld = remaining };
						// This passes 1f where the plain branch passes 0f, matching what Strike
						// passes when guarded.
						beats.Add(StateOf(kit, cue, walk, false, 0f, 1f, 0f, false));
					}
				}
				yield return ($"a guard raised {into:0.00} s into a blow's lead-out", beats);
			}

			{
				// The raise runs for the longer of the guard raise and the two-hand grip, for
				// example 0.4 s gives 24 frames, and six more frames follow to show the held
				// guard.
				int length2 = (int)MathF.Ceiling(MathF.Max(tuning.GuardRaiseSeconds, tuning.TwoHandGuardGripSeconds) * 60f);
				var raise = Enumerable.Repeat(StateOf(kit, new SwingCue(), walk, false, 0f, 0f, 0f, false), 3).ToList();
				raise.AddRange(Enumerable.Range(0, length2 + 6).Select(Raise));
				yield return (RaiseLabel, raise);
			}

			List<CharacterState> Windup(int strike, int? after)
			{
				int at = SwingSets.BlowAt(set, strike, length);
				float seconds = SwingSets.Tempo(set, strike, tuning);
				// Frames round up, so 0.35 s gives 21, and reached is (frame + 1) / frames so the
				// final windup frame reaches exactly 1.
				int frames = (int)MathF.Ceiling(60f * seconds);
				var windup = new List<CharacterState>(frames);
				for (int frame = 0; frame < frames; frame++)
				{
					float reached = (frame + 1f) / frames;
					windup.Add(StateOf(kit, LeadCue(set, at, 1f, frame / 60f, seconds, reached, default, 0f), walk, false, 0f, 0f, 0f, false));
				}
				return windup;
			}

			List<CharacterState> Strike(int at, float reached, float lead, bool guarded, int? after)
			{
				int frames = (int)MathF.Ceiling(lead * 60f);
				var strike = new List<CharacterState>(frames + 1);
				// The loop is inclusive, giving frames + 1 states that cover both the start and
				// the end of the lead; a 0.2 s lead gives 13 states.
				for (int frame = 0; frame <= frames; frame++)
				{
					float elapsed = frame / 60f;
					var cue = LeadCue(set, at, 1f, elapsed, lead, reached, default, 0f);
					if (guarded)
					{
						// When guarded, GuardHeld counts the seconds since this strike began.
						cue = cue with { GuardHeld = elapsed };
					}
					strike.Add(StateOf(kit, cue, walk, false, 0f, guarded ? 1f : 0f, 0f, false));
				}
				return strike;
			}

			CharacterState Raise(int frame)
			{
				float elapsed = frame / 60f;
				float lead = tuning.SwingLeadSecondsTwoHand;
				int at = SwingSets.BlowAt(set, 0, length);
				// This uses the same above-zero floor and smoothing of the raise time as the
				// guard-into-lead-out sequences.
				var cue = LeadCue(set, at, 1f, elapsed, lead, MathF.Max(0.0001f, Smooth(elapsed / tuning.GuardRaiseSeconds)), default, 0f);
				cue = cue with { GuardHeld = elapsed };
				return StateOf(kit, cue, walk, false, 0f, 1f, 0f, false);
			}
		}

		/// <summary>
		/// One half of a weapon's reach, frame by frame: the draw half when drawing, the sheathe
		/// half otherwise, <paramref name="perFrame"/> steps to each 60-a-second frame, with the
		/// hand's glide and the walk phase advanced each step. <paramref name="cue"/>, when given,
		/// drives each step's swing.
		/// </summary>
		private static IEnumerable<ReachFrame> Reaching(Kit kit, bool drawing, float walk, float phase,
			Func<int, SwingCue>? cue, int perFrame)
		{
			// The ceiling of 27 is 27, so perFrame 2 gives 54 steps, and i runs from 0 to 54
			// inclusive.
			int frames = (int)MathF.Ceiling(27f) * perFrame;
			for (int i = 0; i <= frames; i++)
			{
				float progress = (float)i / frames;
				bool drawHalf = progress < 0.5f;
				// Progress below 0.5 counts as the draw half, so when drawing only steps at 0.5
				// and above are yielded, and when sheathing only steps below 0.5.
				if (drawHalf == drawing)
				{
					continue;
				}

				// The sine term is 0 at both ends and peaks at 1 at the midpoint.
				CharacterState state = StateOf(kit, cue?.Invoke(i) ?? new SwingCue(), walk, false, 0f, 0f, MathF.Sin(MathF.PI * progress));
				// Each step adds 2π × 1.4 / (60 × perFrame) radians, about 0.147 at perFrame 1,
				// which is 1.4 walk cycles a second, wrapped into [0, 2π).
				state.WalkPhase = (phase + i * 6.2831855f * 1.4f / (60f * perFrame)) % 6.2831855f;
				yield return new ReachFrame(progress, state, new CharacterRig.WeaponInHand(kit.Frame, kit.Scale, kit.Style,
					Sheaths.TopRaised(kit.Held, kit.Sheath), SheathHold.ArmourBehind(kit.Equipment, Player.Height), Sheaths.Turned(kit.Held, kit.Sheath),
					SheathHold.Glide(progress, !drawing)));
			}
		}

		/// <summary>
		/// A weapon's whole reach, frame by frame, with the rig's matrices for each frame: the
		/// half that is not being played holds the weapon, the other glides it.
		/// </summary>
		private static IEnumerable<(float progress, Matrix4x4 weapon, Vector3 origin, bool falling, float? fallTilt,
			CharacterRig.RigMatrices rig)> ReachingWithPose(Kit kit, bool drawing, float walk, float phase, int perFrame)
		{
			int frames = (int)MathF.Ceiling(27f) * perFrame;
			for (int i = 0; i <= frames; i++)
			{
				float progress = (float)i / frames;
				// The falling half is the first half when drawing and the second half when
				// sheathing.
				bool falling = progress < 0.5f ? drawing : !drawing;
				// A glide value is given only outside the falling half; while falling, the weapon
				// is held without a glide.
				float? fall = falling ? null : SheathHold.Glide(progress, !drawing);
				CharacterState state = StateOf(kit, new SwingCue(), walk, false, 0f, 0f, MathF.Sin(MathF.PI * progress), falling);
				state.WalkPhase = (phase + i * 6.2831855f * 1.4f / (60f * perFrame)) % 6.2831855f;
				var inHand = new CharacterRig.WeaponInHand(kit.Frame, kit.Scale, kit.Style,
					Sheaths.TopRaised(kit.Held, kit.Sheath), SheathHold.ArmourBehind(kit.Equipment, Player.Height), Sheaths.Turned(kit.Held, kit.Sheath),
					fall);
				var matrices = Rig.Matrices(state, kit.Equipment, !falling, inHand, null);
				// The weapon matrix is read with the null-forgiving operator, so each pose here is
				// expected to produce one.
				yield return (progress, matrices.Weapon!.Value, matrices.WeaponOrigin, falling, fall, matrices);
			}
		}

		/// <summary>
		/// Shipped back-carried kits, outside the two-hand checks, whose solid pieces come within
		/// two centimetres of the floor at some point of a stand or a walk.
		/// </summary>
		private static IEnumerable<Kit> GroundedBackCarries()
		{
			// Weapons are ordered by Id so that the kits come out in a fixed order.
			foreach (var item in Library.Weapons.Where(weapon => SwingSets.TwoHanded(SwingSets.Of(weapon))).OrderBy(weapon => weapon.Id))
			{
				// The item is resolved before its sheath slot is looked up.
				item.Resolve();
				if (Sheaths.SlotFor(item) != SheathSlot.Back)
				{
					continue;
				}
				var kit = Shipped(item.Id);
				// Kits already covered by TwoHanders are skipped.
				if (TwoHanders().Any(other => other == kit))
				{
					continue;
				}
				float lowest = float.MaxValue;
				// A stand (walk 0) and a full walk (walk 1) are each sampled at 12 phases 30
				// degrees apart, 24 poses in all.
				foreach (float walk in new[] { 0f, 1f })
				{
					for (int step = 0; step < 12; step++)
					{
						CharacterState state = StateOf(kit, new SwingCue(), walk, false, 0f, 0f, 0f, true);
						state.WalkPhase = step * 6.2831855f / 12f;
						var inHand = kit.InHand;
						inHand = inHand with { TopRaised = Sheaths.TopRaised(kit.Held, kit.Sheath) };
						inHand = inHand with { ArmourBehind = SheathHold.ArmourBehind(kit.Equipment, Player.Height) };
						inHand = inHand with { Turned = Sheaths.Turned(kit.Held, kit.Sheath) };
						lowest = MathF.Min(lowest, LowestSolid(kit, Rig.Matrices(state, kit.Equipment, false, inHand, null)));
					}
				}
				// The lowest solid point over all sampled poses must come within 0.02 of the floor
				// for the kit to be yielded.
				if (lowest < 0.02f)
				{
					yield return kit;
				}
			}
		}
	}
}
