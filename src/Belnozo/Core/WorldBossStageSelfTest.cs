/*
 * Runs five stage checks against WorldBossFight. Every check builds its own fight through Fresh on
 * one shared arena, so no check sees another's changes. Each check is a lambda handed to
 * WorldBossSelfTest.Check, and Run adds up the counts those calls return. Inside a lambda, Say
 * writes the failure text, and the form "condition || Say(...)" reaches Say only when the
 * condition is false.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Core.WorldBoss;

namespace Belnozo.Core;

/// <summary>
/// The world boss fight's stages, walked through the fight's own calls: it begins in the sky, a
/// loss there or on the island is begun again whole, the grab hands the fight to the island at
/// half its health, and no call moves a fight that is not in the stage the call is for. Run with
/// the world boss suite's library; gives back how many failed.
/// </summary>
public static class WorldBossStageSelfTest
{
	public static int Run(string scratch, MobDatabase mobs)
	{
		var failures = 0;
		// The same island the world boss suite builds its arena on.
		var arena = WorldBossArena.For(new WorldBossCard().SizeMetres, new Vector3(0.5f, 401f, 0.5f), surfaceY: 400);
		// The boss is looked up with a null-forgiving "!", so a database without "hollow_tempest"
		// fails inside the fight rather than here.
		WorldBossFight Fresh() => new(mobs.Find("hollow_tempest")!, mobs.Find("shardwing"), arena, 11);

		failures += WorldBossSelfTest.Check("STAGES: a fight begins IN THE SKY, its stage clock at nought, every weak point whole and the gunship's hull full", () =>
		{
			var fight = Fresh();
			if (fight.Stage != FightStage.Sky) return WorldBossSelfTest.Say($"    a new fight begins at {fight.Stage}");
			if (fight.StageClock != 0f) return WorldBossSelfTest.Say($"    a new fight's stage clock reads {fight.StageClock:0.00}");
			if (fight.WeakPoints.Count == 0 || fight.WeakPoints.Any(w => w.Broken || w.Health <= 0f))
				return WorldBossSelfTest.Say("    a new fight has no weak points, or one broken");
			return fight.Hull == fight.HullMax || WorldBossSelfTest.Say($"    a new fight's hull is {fight.Hull:0} of {fight.HullMax:0}");
		});

		failures += WorldBossSelfTest.Check("STAGES: the gunship put into the ground in the sky LOSES the air, and begun again the sky is whole - its hull full, its faces back", () =>
		{
			var fight = Fresh();
			// One weak point is broken before grounding, so the restart below must bring that face
			// back rather than find it already whole.
			fight.WeakPoints[0].Health = 0f;
			fight.WeakPoints[0].Broken = true;
			// Grounding on land is what should empty the hull and move the fight to SkyLost.
			fight.GroundThePlane(fight.PlaneStart, water: false);
			if (fight.Stage != FightStage.SkyLost || fight.Hull != 0f)
				return WorldBossSelfTest.Say($"    grounded, the fight is at {fight.Stage} with {fight.Hull:0} hull");
			fight.RestartSky();
			if (fight.Stage != FightStage.Sky || fight.StageClock != 0f) return WorldBossSelfTest.Say($"    begun again, the fight is at {fight.Stage}");
			return fight.Hull == fight.HullMax && fight.WeakPoints.All(w => !w.Broken)
				|| WorldBossSelfTest.Say("    begun again, the gunship or a face was not whole");
		});

		failures += WorldBossSelfTest.Check("STAGES: THE GRAB takes every face and hands the fight to THE ISLAND within twelve seconds, at half its health", () =>
		{
			var fight = Fresh();
			// The jump to the grab is asked for from a fresh sky fight, the only stage that should
			// accept it.
			fight.SkipToGrab();
			if (fight.Stage != FightStage.Grab) return WorldBossSelfTest.Say($"    the grab asked for in the sky gave {fight.Stage}");
			if (fight.WeakPoints.Any(w => !w.Broken)) return WorldBossSelfTest.Say("    the grab began with a face still whole");
			// 12 * 60 ticks of 1/60 s is twelve seconds of fight time; the loop stops as soon as
			// the stage leaves Grab.
			for (var turn = 0; turn < 12 * 60 && fight.Stage == FightStage.Grab; turn++)
			{
				fight.Tick(1f / 60f, SkyFrame.None, IsleFrame.None);
				// Events are cleared every tick; this check reads none of them.
				fight.ClearEvents();
			}
			if (fight.Stage != FightStage.Isle) return WorldBossSelfTest.Say($"    twelve seconds after the grab the fight is at {fight.Stage}");
			// The tolerance is a thousandth of the maximum: with 20000 max health, anything from
			// 9980 to 10020 passes.
			return MathF.Abs(fight.Health - (fight.MaxHealth * 0.5f)) <= fight.MaxHealth * 0.001f
				|| WorldBossSelfTest.Say($"    the island began at {fight.Health:0} of {fight.MaxHealth:0}");
		});

		failures += WorldBossSelfTest.Check("STAGES: a death on THE ISLAND loses it, and begun again it is the island from its first second", () =>
		{
			var fight = Fresh();
			fight.SkipToIsle();
			// One tick is run first, so the stage clock is above nought before the loss and the
			// restart must really reset it.
			fight.Tick(1f / 60f, SkyFrame.None, IsleFrame.None);
			fight.LoseIsle();
			if (fight.Stage != FightStage.IsleLost) return WorldBossSelfTest.Say($"    the island lost is at {fight.Stage}");
			fight.RestartIsle();
			return fight.Stage == FightStage.Isle && fight.StageClock == 0f
				|| WorldBossSelfTest.Say($"    the island begun again is at {fight.Stage}, {fight.StageClock:0.00} s in");
		});

		failures += WorldBossSelfTest.Check("STAGES: each call moves only the stage it is for - no island lost or toppled in the sky, no grab or grounding on the island", () =>
		{
			var sky = Fresh();
			// Island calls go to a fight in the sky and sky calls to a fight on the island; each
			// fight must end in the stage it started in.
			sky.LoseIsle();
			sky.SkipToFall();
			if (sky.Stage != FightStage.Sky) return WorldBossSelfTest.Say($"    the island's calls moved a fight in the sky to {sky.Stage}");
			var isle = Fresh();
			isle.SkipToIsle();
			isle.SkipToGrab();
			// Grounding in water is tried here, where the earlier check grounded on land.
			isle.GroundThePlane(isle.PlaneStart, water: true);
			return isle.Stage == FightStage.Isle
				|| WorldBossSelfTest.Say($"    the sky's calls moved a fight on the island to {isle.Stage}");
		});

		return failures;
	}
}
