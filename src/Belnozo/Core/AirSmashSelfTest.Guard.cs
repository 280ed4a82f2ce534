namespace Belnozo.Core;

using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

public static partial class AirSmashSelfTest
{
/// <summary>
/// The guard follows the button, and only on the weapons that can guard. Pressed inside a smash, it is
/// refused at the press and comes up once the smash's commit lets go. The smash is then hurried home
/// within swingCutLeadSeconds, and the guard drops on the release. Weapons that cannot guard, the bare
/// hand and a button not held raise nothing. A dodge or a stun keeps the guard down until it is over.
/// </summary>
/// <returns>True when every check held.</returns>
private static bool TheGuardFollowsTheButton()
{
	CombatConfig c = CombatTuning.Current;
	float commit = c.AirSmashRecoverCommitSeconds;
	float cut = c.SwingCutLeadSeconds;
	int gatherings = 0;
	List<string> said = [];

	// Only the spear may be left out of the guarders.
	IEnumerable<(string Name, SwingSet Set)> floor = FourWeapons.Except(Guarders);
	if (floor.Any(w => w.Set != SwingSet.Spear))
	{
		return Say("FLOOR: " + string.Join(", ", floor.Where(w => w.Set != SwingSet.Spear).Select(w => w.Name))
			+ " cannot guard: only the spear's right button is not a guard");
	}

	// A weapon that cannot guard is pressed in each phase of the smash, and the guard never rises.
	int refused = 0;
	foreach ((string name, SwingSet set) in floor)
	{
		foreach (string asked in new[] { "in the gather", "in the dive", "in the committed recovery" })
		{
			foreach (bool perFrameAsk in new[] { false, true })
			{
				using Yard yard = new(Weapon(name), null, 6f);
				Player player = yard.Player;
				yard.Press();
				SmashPhase reached = asked switch
				{
					"in the gather" => SmashPhase.Gather,
					"in the dive" => SmashPhase.Dive,
					_ => SmashPhase.Recover,
				};
				// Drives the smash with the jump held until it reaches the phase under test; for
				// the recovery, also until SmashSeconds passes ImpactSecondsForTheCheck, so the
				// press lands in the committed part. The 240-frame cap (four seconds at 60 Hz)
				// ends a smash that never gets there, and the check after the loop reports it.
				for (int frame = 0; frame < 240 && (player.Smash != reached
					|| (reached == SmashPhase.Recover && player.SmashSeconds <= ImpactSecondsForTheCheck)); frame++)
				{
					yard.Frame(Frame60, jump: true);
				}

				if (player.Smash != reached)
				{
					return Say($"FLOOR: {name} (guard pressed {asked}): the smash never reached {reached}");
				}

				player.HoldBlock(true);
				for (int frame = 0; frame < 120; frame++)
				{
					// Both settings of the per-frame ask are tried, so a weapon that cannot guard
					// is refused through the press edge and through the repeated ask alike.
					yard.Frame(Frame60, jump: true, guard: perFrameAsk);
					if (player.Blocking)
					{
						return Say($"{name} (guard pressed {asked}, per-frame ask"
							+ $" {(perFrameAsk ? "made" : "withheld")}): a weapon that cannot guard"
							+ $" raised the guard in frame {frame}");
					}
				}

				refused++;
			}
		}
	}

	if (floor.Any())
	{
		said.Add($"{refused} guards pressed on a weapon that cannot guard"
			+ " (the spear: gather, dive, commit; the per-frame ask made and withheld): refused, never raised");
	}

	// On the guarders the guard is refused at the press. It comes up once the commit lets go, and the
	// smash is hurried home within swingCutLeadSeconds. The guard drops on the release and never rises
	// without the per-frame ask.
	foreach ((string name, SwingSet set) in Guarders)
	{
		foreach (string asked in new[] { "in the gather", "in the dive", "in the committed recovery" })
		{
			Items.ItemDefinition weapon = Weapon(name);
			string tried = name + " (guard pressed " + asked + ")";
			foreach (bool perFrameAsk in new[] { false, true })
			{
			using (Yard yard = new(weapon, null, 6f))
			{
				Player player = yard.Player;

				yard.Press();
				SmashPhase reached = asked switch
				{
					"in the gather" => SmashPhase.Gather,
					"in the dive" => SmashPhase.Dive,
					_ => SmashPhase.Recover,
				};
				for (int frame = 0; frame < 240 && (player.Smash != reached
					|| (reached == SmashPhase.Recover && player.SmashSeconds <= ImpactSecondsForTheCheck)); frame++)
				{
					yard.Frame(Frame60, jump: true);
				}

				if (player.Smash != reached)
				{
					return Say($"FLOOR: {tried}: the smash never reached {reached}");
				}

				player.HoldBlock(true);
				// The press edge is read before any frame runs, so this catches a guard raised by
				// HoldBlock itself while the commit holds the hands.
				if (player.Blocking)
				{
					return Say("FLOOR: " + tried + ": the press edge raised the guard inside the smash"
						+ " - the commit is not holding the hands");
				}

				int gatheringFrame = -1, recoveryFrame = -1;
				float heldAt = -1;
				SmashPhase heldIn = SmashPhase.None;
				for (int frame = 0; frame < 240; frame++)
				{
					yard.Frame(Frame60, jump: true, guard: perFrameAsk);
					if (player.Blocking && gatheringFrame < 0)
					{
						gatheringFrame = frame;
						heldAt = player.SmashSeconds;
						heldIn = player.Smash;
					}

					if (player.Smash == SmashPhase.None && recoveryFrame < 0)
					{
						recoveryFrame = frame;
					}

					// Stops 30 frames past whichever came later, the guard rising or the smash
					// ending. That leaves half a second to see whether the guard stays up with the
					// button held.
					if (gatheringFrame >= 0 && recoveryFrame >= 0 && frame > Math.Max(gatheringFrame, recoveryFrame) + 30)
					{
						break;
					}
				}

				// Without the per-frame ask, only the refused press is left, so any guard rising
				// here means the press was stored rather than refused.
				if (!perFrameAsk)
				{
					if (gatheringFrame >= 0)
					{
						return Say($"FLOOR: {tried}: the guard rose with no per-frame ask"
							+ " - the control is not the refused press");
					}
				}
				else
				{
					if (gatheringFrame < 0)
					{
						return Say($"{tried}: the button was held and the guard never came up"
							+ " - a guard pressed while the hands were held is lost");
					}

					// The tenth-of-a-millisecond slack absorbs float rounding on SmashSeconds.
					// heldAt means something only if the smash was still running when the guard rose;
					// a guard that came up only once the smash was over rose long after the commit.
					if (heldAt < commit - 0.0001f && heldIn != SmashPhase.None)
					{
						return Say($"{tried}: the guard rose at {heldAt:0.000} s of the recovery,"
							+ $" before the {commit:0.00} s commit");
					}

					// Up to one and a half frames past the commit are allowed. At 60 Hz, a commit
					// that lets go between ticks is seen on the next one.
					if (heldIn == SmashPhase.None || heldAt > commit + 1.5f * Frame60)
					{
						return Say($"{tried}: the guard rose at {heldAt:0.000} s,"
							+ $" more than a frame after the {commit:0.00} s commit let go");
					}

					// The smash must end within the cut lead, rounded up to whole frames, plus two
					// frames of slack. For a 0.10 s lead that is ceil(0.10 / 0.0167) + 2 = 8
					// frames after the guard rose.
					if (recoveryFrame < 0 || recoveryFrame > gatheringFrame + (int)MathF.Ceiling(cut / Frame60) + 2)
					{
						return Say($"{tried}: the smash was over at frame {recoveryFrame},"
							+ $" the guard rose at {gatheringFrame} - the recovery was not hurried home"
							+ $" within swingCutLeadSeconds ({cut:0.00} s)");
					}

					if (!player.Blocking)
					{
						return Say($"{tried}: the guard came down again with the button still held");
					}

					player.HoldBlock(false);
					for (int frame = 0; frame < 10; frame++)
					{
						// Frames run with the default guard argument, so the per-frame ask stops
						// too. Only the release edge and the missing ask can bring the guard down.
						yard.Frame(Frame60);
					}

					if (player.Blocking)
					{
						return Say($"{tried}: the guard stayed up after the button was let go");
					}

					gatherings++;
				}
			}
			}
		}
	}

	said.Add($"{gatherings} guards (four sets x gather, dive, commit) pressed while the smash held"
		+ $" the hands: refused at the press, up on the frame the commit let go, the smash hurried"
		+ $" home within {cut:0.00} s, dropped on the release; none with no per-frame ask");

	// Weapons that cannot guard, carried or aimed, never raise it under the held right button.
	foreach (Archetype weapon in new[] { Archetype.Bow, Archetype.Musket, Archetype.Spear,
		Archetype.Hammer, Archetype.Staff, Archetype.Dagger })
	{
		foreach (bool aiming in new[] { false, true })
		{
			using Yard yard = new(RigGolden.StockWeapon(weapon));
			if (aiming)
			{
				yard.Player.SetAiming(true);
			}

			for (int frame = 0; frame < 30; frame++)
			{
				yard.Frame(Frame60, guard: true);
				if (yard.Player.Blocking)
				{
					return Say($"a {weapon} {(aiming ? "aimed" : "carried")} raised the guard under the held"
						+ " right button - the button is the aim for the ranged weapons, and these cannot guard");
				}
			}
		}
	}

	// The bare hand, which holds none: nothing to raise, nothing held.
	using (Yard yard = new(null))
	{
		for (int frame = 0; frame < 30; frame++)
		{
			yard.Frame(Frame60, guard: true);
		}

		if (yard.Player.Blocking)
		{
			return Say("a bare hand raised the guard under the held right button");
		}
	}

	// Not held: nothing goes up. Held: up on the first frame, and its held time runs on.
	foreach ((string name, SwingSet set) in Guarders)
	{
		using Yard yard = new(Weapon(name));

		for (int frame = 0; frame < 30; frame++)
		{
			yard.Frame(Frame60, guard: false);
		}

		if (yard.Player.Blocking)
		{
			return Say(name + ": a guard went up with the right button not held");
		}

		for (int frame = 0; frame < 60; frame++)
		{
			yard.Frame(Frame60, guard: true);
			// Only frame 0 is checked for rising; later frames just let BlockHeldFor build up.
			if (frame == 0 && !yard.Player.Blocking)
			{
				return Say(name + ": the held button did not raise the guard on a grounded body");
			}
		}

		float held = yard.Player.BlockHeldFor;
		// Sixty frames give 1.0 s of held time; 0.975 leaves room for a frame and a half of
		// rounding. A lower figure means the per-frame ask restarted the timer.
		if (held < 0.975f)
		{
			return Say($"{name}: the guard's held time is {held:0.000} s after 60 frames"
				+ " - the per-frame ask started it over");
		}
	}

	// A dodge puts the guard down. Held through the dodge, the guard comes back when the dodge is over.
	foreach ((string name, SwingSet set) in Guarders)
	{
		using Yard yard = new(Weapon(name));
		Player player = yard.Player;
		player.HoldBlock(true);
		if (!player.Blocking)
		{
			return Say("FLOOR: " + name + ": the guard did not go up on the ground");
		}

		// A zero direction and zero span keep the body in place. The point is only the dodge's
		// state, not its movement.
		if (!player.TryDodge(Vector3.Zero, viewYaw: 0, taught: false))
		{
			return Say("FLOOR: " + name + ": the dodge was refused");
		}

		if (player.Blocking)
		{
			return Say("FLOOR: " + name + ": the dodge did not put the guard down");
		}

		int returned = -1, over = -1;
		for (int frame = 0; frame < 120 && returned < 0; frame++)
		{
			yard.Frame(Frame60, guard: true);
			if (player.Dodging && player.Blocking)
			{
				return Say($"{name}: the guard went up under the dodge's flip"
					+ $" ({player.DodgeTimer:0.000} s left) - the held button put back what the dodge put down");
			}

			if (!player.Dodging && over < 0)
			{
				over = frame;
			}

			if (player.Blocking)
			{
				returned = frame;
			}
		}

		if (returned < 0)
		{
			return Say(name + ": the guard never came back after the dodge, the button still held");
		}

		// The guard may come back on the frame the dodge ends or on the next one, depending on
		// whether the dodge timer or the guard ask runs first within a frame.
		if (returned > over + 1)
		{
			return Say($"{name}: the dodge was over at frame {over} and the guard came back at frame {returned}");
		}

	}

	// A stunned body refuses the guard. It comes up on the frame the stun is over.
	foreach ((string name, SwingSet set) in Guarders)
	{
		using Yard yard = new(Weapon(name));
		Player player = yard.Player;
		player.StunForTest(0.3f);
		player.HoldBlock(true);
		if (player.Blocking)
		{
			return Say("FLOOR: " + name + ": a guard went up on a stunned body");
		}

		int rose = -1, releasedAt = -1;
		for (int frame = 0; frame < 60 && rose < 0; frame++)
		{
			// The guard is asked only once the stun reads zero before the frame. The frame that
			// sees the hands free is the one the guard must rise on, so rose must equal releasedAt
			// exactly.
			bool releasing = player.StunnedFor <= 0f;
			if (releasing && releasedAt < 0)
			{
				releasedAt = frame;
			}

			yard.Frame(Frame60, guard: releasing);
			if (player.StunnedFor > 0f && player.Blocking)
			{
				return Say($"{name}: the guard went up with {player.StunnedFor:0.000} s of the stun left");
			}

			if (player.Blocking)
			{
				rose = frame;
			}
		}

		if (rose < 0)
		{
			return Say(name + ": the guard never came up after the stun, the button still held");
		}

		if (rose != releasedAt)
		{
			return Say($"{name}: the hands were free at frame {releasedAt} and the guard came up"
				+ $" at frame {rose}");
		}

	}

	said.Add("six weapons that cannot guard (and aimed), the bare hand and a button not held raise nothing;"
		+ " a held button on a grounded sword is up on its first frame and its held time runs on;"
		+ " a dodge's guard comes back when the dodge is over, not under the flip;"
		+ " a guard pressed stunned comes up on the first frame the hands are free");
	Console.WriteLine("    " + string.Join("\n    ", said));
	return true;
}

/// <summary>
/// The world asks for the guard from its own right button, once a frame, after the smash is ticked
/// and before the held button's blow. This is read off the source files, since a player cannot show it.
/// </summary>
/// <returns>True when every check held.</returns>
private static bool TheGuardIsAskedEveryFrame()
{
	// Comments are stripped so that a call mentioned in a comment cannot pass as real code.
	string game = StripComments(Source(["Core", "Game.cs"])),
		combat = StripComments(Source(["Core", "PlayerCombat.cs"])),
		fence = StripComments(Source(["Core", "GameCombat.cs"]));

	int asksAt = combat.IndexOf("player.KeepGuard(", StringComparison.Ordinal);
	if (asksAt < 0)
	{
		return Say("PlayerCombat.cs never calls player.KeepGuard( - a guard refused at the press is lost"
			+ " for as long as the button is held");
	}

	// A second call anywhere in PlayerCombat.cs fails, which keeps the once-a-frame rule together
	// with the single Step call in Game.cs.
	if (combat.IndexOf("player.KeepGuard(", asksAt + 1, StringComparison.Ordinal) >= 0)
	{
		return Say("PlayerCombat.cs must ask for the guard exactly once a frame");
	}

	// Splitting on the call leaves exactly two pieces only when it appears once.
	if (game.Split("PlayerCombat.Step(", StringSplitOptions.None).Length != 2)
	{
		return Say("Game.cs must hand the frame's combat to PlayerCombat.Step( exactly once");
	}

	// The ask runs up to the first semicolon after KeepGuard, so each input it reads has to sit
	// inside that one statement.
	string ask = combat[asksAt..combat.IndexOf(';', asksAt)];
	foreach (string read in new[] { "hands.Free", "!hands.StoryHolds", "!aiming", "hands.Right" })
	{
		if (!ask.Contains(read, StringComparison.Ordinal))
		{
			return Say($"PlayerCombat's guard ask is not the world's own right button - it lacks {read}: `{ask.Trim()}`");
		}
	}

	foreach (string hand in new[]
	{
		"Free: _mouseCaptured && !handsOff",
		"Right: _mouse.IsButtonPressed(MouseButton.Right)",
		"StoryHolds: StoryHoldsControls",
	})
	{
		if (!fence.Contains(hand, StringComparison.Ordinal))
		{
			return Say("Game's hands are not the world's own right button - GameCombat.CombatHandsNow lacks " + hand);
		}
	}

	int gatheringAt = combat.IndexOf("player.TickAirSmash(", StringComparison.Ordinal),
		swingsAt = combat.IndexOf("else Attack(player, aim, hands.Pole);", StringComparison.Ordinal);
	// The ask must fall after TickAirSmash. A missing anchor fails here too, so a rename cannot
	// quietly pass the order check.
	if (gatheringAt < 0 || swingsAt < 0 || asksAt < gatheringAt)
	{
		return Say("PlayerCombat asks for the guard BEFORE the smash is ticked"
			+ " - the frame the commit lets go would find it down");
	}

	// The ask must also come before the held button's Attack, so no swing starts on the frame the
	// guard is due.
	if (asksAt > swingsAt)
	{
		return Say("PlayerCombat asks for the guard AFTER the held button's blow"
			+ " - a swing could start under the guard the frame it was due");
	}

	if (!game.Contains("_player.HoldBlock(true);", StringComparison.Ordinal)
		|| !game.Contains("_player?.HoldBlock(false);", StringComparison.Ordinal))
	{
		return Say("Game lost the press and release edges of the guard");
	}

	Console.WriteLine("    Game asks for the guard once a frame, after the smash is ticked and before the held"
		+ " button's blow, from the world's own right button; the press and release edges stand");
	return true;
}

/// <summary>
/// Runs the yard's body for a number of frames, with an optional jump and wish. Collects its touchdowns
/// and the landings the <see cref="Recorder" /> heard.
/// </summary>
private static Flown Fly(Yard yard, Recorder recorder, int frames, Func<int, bool>? jumpAt = null, Vector3? wish = null,
	Action<Yard, int>? before = null)
{
	List<Touchdown> downs = [];
	int stranded = 0;
	float hovered = 0f, fallingSpeed = 0f;
	bool grounded = yard.Player.OnGround;
	recorder.Played.Clear();

	for (int frame = 0; frame < frames; frame++)
	{
		before?.Invoke(yard, frame);
		// Landings are counted before and after the frame to attribute the sounds to this frame
		// alone. The animation state is sampled beforehand so a landing already playing is not
		// counted again.
		int beforeLands = recorder.Played.Count(s => s == "land");
		bool landingOnStack = yard.Player.Animation.Is("land"), held = yard.Player.Animation.HoldsBody;
		yard.Frame(Frame60, jump: jumpAt?.Invoke(frame) ?? false, wish: wish);
		Player body = yard.Player;
		int landsHere = recorder.Played.Count(s => s == "land") - beforeLands;
		bool cameDown = body.Animation.Is("land") && !landingOnStack;
		if (cameDown)
		{
			stranded++;
		}

		if (!body.OnGround)
		{
			hovered += Frame60;
			fallingSpeed = body.Velocity.Y;
		}
		else if (!grounded)
		{
			// This is a derived figure from the last airborne vertical speed: a fall at -9 gives 9
			// * 0.5 + 0.5 = 5.0. It is recorded with the touchdown, and the hover time is reset
			// for the next flight.
			float gravity = -fallingSpeed * 0.5f + 0.5f;
			downs.Add(new Touchdown(frame, hovered, gravity, landsHere, cameDown, body.Dodging, held));
			hovered = 0f;
		}

		// Ground state is carried over so that only the frame leaving the air counts as a
		// touchdown.
		grounded = body.OnGround;
	}

	return new Flown(downs, recorder.Played.Count(s => s == "land"), stranded);
}
}
