using System.Linq;

namespace Belnozo.Core.StoryBot;

/// <summary>
/// What the bot noticed watching a quest, so the summary line can say not just
/// "worked" but what it cost.
/// </summary>
internal sealed class BotLedger
{
	/// <summary>
	/// Counted by Refused; any positive fails the run through ExitCode.
	/// </summary>
	public int Refusals { get; private set; }

	/// <summary>
	/// Counted by Invisible; any positive fails the run through ExitCode.
	/// </summary>
	public int InvisibleHits { get; private set; }

	/// <summary>
	/// Counted by Stalled; any positive fails the run through ExitCode.
	/// </summary>
	public int Stalls { get; private set; }

	/// <summary>
	/// Every correction counts here; only BigCorrections decides the exit code, so small ones never
	/// fail a run.
	/// </summary>
	public int Corrections { get; private set; }

	/// <summary>Of those, the ones of BigCorrectionMetres or more.</summary>
	public int BigCorrections { get; private set; }
	/// <summary>
	/// A running maximum, starting at zero; a correction of 12 m after one of 3 m leaves 12.
	/// </summary>
	public float LargestCorrectionMetres { get; private set; }

	/// <summary>
	/// Inclusive: a correction of exactly 8 m counts as big and fails the run.
	/// </summary>
	public const float BigCorrectionMetres = 8f;

	/// <summary>
	/// A stretch held this far apart from the server's body fails the run.
	/// </summary>
	public const float BigApartMetres = 4f;

	/// <summary>
	/// Counted per noticed stretch by Apart; the count alone never fails the run, only the largest
	/// distance does.
	/// </summary>
	public int ApartStretches { get; private set; }
	/// <summary>
	/// ExitCode compares this with BigApartMetres inclusively, so a stretch of exactly 4 m fails
	/// the run.
	/// </summary>
	public float LargestApartMetres { get; private set; }

	/// <summary>
	/// The + command spends health points; a press that took nothing is counted apart.
	/// </summary>
	public int PointsSpent { get; private set; }
	/// <summary>
	/// A press that spent nothing still shows in the summary, though it does not affect the exit
	/// code.
	/// </summary>
	public int SpendsNotTaken { get; private set; }

	/// <summary>
	/// Runs and RunTime are added separately, so RunTime is the sum over all flights, not the
	/// length of one.
	/// </summary>
	public int Runs { get; private set; }
	public double RunTime { get; private set; }
	public int Fights { get; private set; }
	public int CorneredFights { get; private set; }
	/// <summary>
	/// Summary only; fighting back never fails the run.
	/// </summary>
	public int FoughtBackAt { get; private set; }
	public int UnreachableFoes { get; private set; }

	/// <summary>
	/// Keyed by the quest name given to Died; the summary lists entries in dictionary order.
	/// </summary>
	public System.Collections.Generic.Dictionary<string, int> DeathsByQuest { get; } = new System.Collections.Generic.Dictionary<string, int>();
	/// <summary>
	/// Keyed by path; the summary sorts these by count, largest first.
	/// </summary>
	public System.Collections.Generic.Dictionary<string, int> UnattributedBlows { get; } = new System.Collections.Generic.Dictionary<string, int>();
	/// <summary>
	/// Filled from outside the ledger; printed as given, in the order added.
	/// </summary>
	public System.Collections.Generic.List<string> DeathItemChanges { get; } = new System.Collections.Generic.List<string>();
	/// <summary>
	/// A set kept sorted, so the summary lists missing items alphabetically, and an item reported
	/// missing twice appears once.
	/// </summary>
	public System.Collections.Generic.SortedSet<string> BagMissing { get; } = new System.Collections.Generic.SortedSet<string>();
	/// <summary>
	/// Kept in first-finish order with no duplicates; see Finished.
	/// </summary>
	public System.Collections.Generic.List<string> QuestsDone { get; } = new System.Collections.Generic.List<string>();
	public System.Collections.Generic.List<string> Lines { get; } = new System.Collections.Generic.List<string>();

	public int Deaths { get; private set; }
	public int Meals { get; private set; }
	public int HitsTaken { get; private set; }

	public int CreatureBlows { get; private set; }
	public int SameSideBlows { get; private set; }

	/// <summary>
	/// Kinds of item whose count fell across a fight's deaths - distinct kinds, so
	/// a death that spilled five coins counts once. A positive fails the run.
	/// </summary>
	public int KitLostInFights { get; private set; }

	/// <summary>Deaths recorded inside a fight.</summary>
	public int FightDeaths { get; private set; }

	/// <summary>
	/// Times a SCENE-reported figure was thrown away, and how far back. A positive
	/// is not a fault.
	/// </summary>
	public int HealthRollbacks { get; private set; }
	public float HealthRolledBack { get; private set; }

	/// <summary>
	/// Loot a death left behind in a scene. Counted so the loss stays visible,
	/// though by design it is not kept.
	/// </summary>
	public int SceneLootLost { get; set; }
	/// <summary>
	/// XpLost and LevelsLost only grow through ProgressLost; any positive XpLost fails the run,
	/// whatever the levels.
	/// </summary>
	public int XpLost { get; private set; }
	public int LevelsLost { get; private set; }

	public void ProgressLost(int experience, int levels) { XpLost += experience; LevelsLost += levels; }

	/// <summary>
	/// Sky checked in the opening frames of a fresh world. Day there fails the run.
	/// </summary>
	public int IntroFrames { get; set; }
	/// <summary>
	/// IntroDayFrames is meant to be at most IntroFrames; the summary prints "DAY for n of m
	/// frames".
	/// </summary>
	public int IntroDayFrames { get; set; }
	public bool TimedOut { get; set; }

	/// <summary>The quest was given up.</summary>
	public bool Abandoned { get; set; }

	/// <summary>The quest whose notice carried the reason that killed it.</summary>
	public string StuckIn { get; set; } = "";
	/// <summary>
	/// Printed only when StuckIn is non-empty; a note without a quest is never shown.
	/// </summary>
	public string StuckNote { get; set; } = "";
	/// <summary>Where a quest stopped without finishing - "at Hillhead", not "0 of 2".</summary>
	public string StoppedAt { get; set; } = "";

	public void Refused() => Refusals++;
	public void Invisible() => InvisibleHits++;
	public void Stalled() => Stalls++;
	public void Died(string quest)
	{
		Deaths++;
		// GetValueOrDefault gives 0 for a new quest, so the first death stores 1.
		DeathsByQuest[quest] = DeathsByQuest.GetValueOrDefault(quest) + 1;
	}

	public void Meal() => Meals++;
	public void Hit() => HitsTaken++;
	/// <summary>
	/// Same-side blows are a subset of all creature blows; only the same-side count fails the run.
	/// </summary>
	public void CreatureBlow(bool sameSide) { CreatureBlows++; if (sameSide) SameSideBlows++; }
	public void FightDeath() => FightDeaths++;
	/// <summary>
	/// Amount adds up as given; the summary prints it after a minus sign, so callers pass a
	/// positive figure.
	/// </summary>
	public void HealthRollback(float amount) { HealthRollbacks++; HealthRolledBack += amount; }
	public void UnattributedBlow(string path) => UnattributedBlows[path] = UnattributedBlows.GetValueOrDefault(path) + 1;
	/// <summary>
	/// Adds distinct kinds per call; the caller collapses repeats of one kind before calling.
	/// </summary>
	public void KitLost(int kinds) => KitLostInFights += kinds;

	public void Correction(float metres)
	{
		Corrections++;
		// LargestCorrectionMetres starts at zero, so a negative argument never lowers it.
		LargestCorrectionMetres = System.MathF.Max(LargestCorrectionMetres, metres);
		if (metres >= BigCorrectionMetres) BigCorrections++;
	}

	/// <summary>Noticed apartness counts once, and says how far.</summary>
	public void Apart(float metres)
	{
		// Every call counts; the caller reports each noticed stretch once.
		ApartStretches++;
		LargestApartMetres = System.MathF.Max(LargestApartMetres, metres);
	}

	public void Spent(int points) => PointsSpent += points;
	public void SpendNotTaken() => SpendsNotTaken++;

	public void Ran() => Runs++;
	public void RunSeconds(double seconds) => RunTime += seconds;
	public void Fought(bool cornered) { Fights++; if (cornered) CorneredFights++; }
	public void FoughtBack() => FoughtBackAt++;
	public void GaveUpOnAFoe() => UnreachableFoes++;

	public void Missing(string item) => BagMissing.Add(item);
	/// <summary>
	/// Removing an item that was never missing does nothing, so Present can be called every check.
	/// </summary>
	public void Present(string item) => BagMissing.Remove(item);

	public void Finished(string quest)
	{
		// A linear Contains keeps one entry per quest; a quest finished twice is listed once.
		if (!QuestsDone.Contains(quest)) QuestsDone.Add(quest);
	}

	/// <summary>The one summary line for a quest run.</summary>
	public string Verdict(string quest, bool done, double seconds)
	{
		var line = new System.Text.StringBuilder("STORYBOT: ");
		// The stuck note leads the line so it is seen before the run's outcome.
		if (StuckIn.Length > 0) line.Append($"STUCK in {StuckIn} - {StuckNote} | ");
		line.Append(quest);
		if (done)
			line.Append($" done in {seconds:F0} s");
		else
		{
			// StoppedAt gives a place, such as "at Hillhead", and is shown only on a run that did
			// not finish.
			string stopped = StoppedAt.Length > 0 ? " (stopped at " + StoppedAt + ")" : "";
			string timedOut = TimedOut ? " - timed out" : "";
			string gaveUp = Abandoned ? " - gave up" : "";
			line.Append($" NOT DONE after {seconds:F0} s{stopped}{timedOut}{gaveUp}");
		}
		line.Append($" | refusals {Refusals}");
		line.Append($" | invisible hits {InvisibleHits}");
		line.Append(BagMissing.Count == 0 ? " | bag ok" : " | bag missing " + string.Join(", ", BagMissing));
		// Shown only when experience was lost; levels lost with no experience lost stay out of the
		// line.
		if (XpLost > 0) line.Append($" | PROGRESS LOST {XpLost} experience, {LevelsLost} level(s)");
		line.Append($" | stalls {Stalls}");
		line.Append($" | corrections {Corrections} (largest {LargestCorrectionMetres:F1} m)");
		string byQuest = DeathsByQuest.Count > 0
			? " (" + string.Join(", ", DeathsByQuest.Select(e => $"{e.Key} {e.Value}")) + ")"
			: "";
		line.Append($" | deaths {Deaths}{byQuest}");
		if (Meals > 0) line.Append($" | meals eaten {Meals}");
		// Either count alone brings in the whole clause, so "ran 0x" can appear beside real
		// fights.
		if (Runs > 0 || Fights > 0)
			line.Append($" | ran from creatures {Runs}x ({RunTime:F0} s), fought {Fights}x ({CorneredFights} cornered)");
		if (FoughtBackAt > 0)
			line.Append($" | fought back at {FoughtBackAt} creature(s) that had done over a fifth of its health");
		if (UnreachableFoes > 0)
			line.Append($" | gave up on {UnreachableFoes} foe(s) it stood under with no way to them");
		if (PointsSpent > 0 || SpendsNotTaken > 0)
		{
			string notTaken = SpendsNotTaken > 0 ? $" (the + took nothing {SpendsNotTaken}x)" : "";
			line.Append($" | health points spent {PointsSpent}{notTaken}");
		}
		if (ApartStretches > 0)
			line.Append($" | held apart from the server's body {ApartStretches}x (largest {LargestApartMetres:F1} m)");
		if (CreatureBlows > 0) line.Append($" | creature blows {CreatureBlows} (same-side {SameSideBlows})");
		if (UnattributedBlows.Count > 0)
		{
			string blows = string.Join(", ", UnattributedBlows.OrderByDescending(e => e.Value).Select(e => $"{e.Value} by {e.Key}"));
			line.Append($" | blows with no attacker named {blows}");
		}
		if (DeathItemChanges.Count > 0)
			line.Append($" | item counts changed across deaths: {string.Join(", ", DeathItemChanges)}");
		if (FightDeaths > 0)
			line.Append(KitLostInFights == 0
				? $" | fight deaths {FightDeaths} (kit kept)"
				: $" | fight deaths {FightDeaths} (KIT LOST: {KitLostInFights} kinds of item)");
		if (SceneLootLost > 0) line.Append($" | scene loot not kept {SceneLootLost} (by design)");
		if (HealthRollbacks > 0)
			line.Append($" | scene health rolled back {HealthRollbacks}x (-{HealthRolledBack:F0}, by design)");
		if (IntroFrames > 0)
			line.Append(IntroDayFrames == 0
				? " | intro sky night ok"
				: $" | intro sky DAY for {IntroDayFrames} of {IntroFrames} frames (no moon)");
		return line.ToString();
	}

	/// <summary>2 when the quest was not done, 1 when it was but something went wrong, else 0.</summary>
	public int ExitCode(bool done)
	{
		if (!done) return 2;
		// Only these counters decide the exit code; deaths, meals, rollbacks and lost scene loot
		// are reported but never fail a finished run.
		bool clean = Refusals <= 0 && InvisibleHits <= 0 && BagMissing.Count <= 0 && XpLost <= 0 && Stalls <= 0
			&& BigCorrections <= 0 && !(LargestApartMetres >= BigApartMetres) && IntroDayFrames <= 0
			&& SameSideBlows <= 0 && KitLostInFights <= 0;
		return clean ? 0 : 1;
	}
}
