namespace Belnozo.Core.StoryBot;

/// <summary>
/// What the bot knows about the door it is walking for, across frames. Kept out
/// of the runner so the two rules - a door it has finished with is different
/// from the case it just left, and a walk that cannot reach the door's other
/// side is not allowed to keep it forever - are what the tests pin.
/// </summary>
internal sealed class BotDoorMemory
{
	private (int X, int Y)? _door;
	private readonly Dictionary<(int X, int Y), double> _skipped = new();

	/// <summary>
	/// True when this is the door it has been measuring - then the measurement
	/// is kept.
	/// </summary>
	public bool Seen((int X, int Y) door)
	{
		// The stored door is replaced on every call, so a door seen again after another counts as
		// new.
		bool same = _door is { } d && d.X == door.X && d.Y == door.Y;
		_door = door;
		return same;
	}

	/// <summary>
	/// Gives a door up: the walk could not reach its other side. Timed so a squeeze
	/// that needs a fresh run-up gets another chance after a while.
	/// </summary>
	public void Skip((int X, int Y) door, double until) => _skipped[door] = until;

	/// <summary>
	/// Expiry is only checked, never removed; a door stays in the table after its time runs out.
	/// </summary>
	public bool Skipped((int X, int Y) door, double now) =>
		_skipped.TryGetValue(door, out double until) && now < until;

	/// <summary>
	/// Whether working the hung-up equipment would serve the way in: when the
	/// goal is not a foe, when the plan is incomplete, or once the stall ladder
	/// has tried the other ways.
	/// </summary>
	public static bool MachineryWanted(bool toFoe, bool planComplete, int stallStage) =>
		!toFoe || !planComplete || stallStage >= 3;
}

/// <summary>
/// When the bot may go and set its spawn at a bed. Every decision is here with a
/// reason, because a walk that skips and a walk that waits both look like "never checked".
/// </summary>
internal static class BotSpawnRules
{
	public enum Verdict { Go, Wait, Skip }
	public readonly record struct Look(bool AtAPlace, bool StoryHasTheCaptain, bool HostileNear, bool Hurt, float SpawnMetres, bool SetHereRecently);

	public const float NearMetres = 150f;
	public const double RecentSeconds = 600.0;
	public const float HostileMetres = 40f;

	/// <summary>
	/// What the walk may do about the spawn on this frame.
	/// </summary>
	public static (Verdict Verdict, string Reason) Decide(in Look look)
	{
		// Order matters: story control overrides everything, then the skip reasons, then the
		// waits, then Go.
		if (look.StoryHasTheCaptain)
			return (Verdict.Skip, "a scripted fight, a scene, the intro, a ride or the tutorial has the captain - their own respawn rules hold");
		if (!look.AtAPlace) return (Verdict.Skip, "not at a point of interest or a village");
		if (look.SetHereRecently)
			return (Verdict.Skip, $"a spawn was set at this place in the last {RecentSeconds / 60:F0} minutes");
		// Strict, so a spawn at exactly 150 m counts as far and may get a bed.
		if (look.SpawnMetres < NearMetres)
			return (Verdict.Skip, $"the spawn is already near ({look.SpawnMetres:F0} m, under {NearMetres:F0})");
		// Hurt is checked before a hostile nearby, so a hurt bot with a hostile near reports the
		// hurt reason.
		if (look.Hurt) return (Verdict.Wait, "hurt - eating and fleeing and the fight-back rule come first");
		if (look.HostileNear) return (Verdict.Wait, $"an awake hostile is within {HostileMetres:F0} m - a blow wakes the napper: cleared first, or tried again later");
		return (Verdict.Go, $"the spawn is {look.SpawnMetres:F0} m off - a bed first");
	}
}

internal sealed class BotSpawnRun
{
	public enum Phase { Idle, ToBed, Pressing, Napping, Verifying }
	public Phase Now = Phase.Idle;
	public bool PlaceHostile;
	public bool Wanted;
	public string HereKey = "";
	public string WantedKey = "";
	public string WantedName = "";
	public double StartedAt;
	public double PlaceCheckAt = -100.0;
	public double WaitSaidAt = -100.0;
	public double SkipSaidAt = -100.0;
	public double PressedAt;
	public double NextTryAt;
	public double VerifyingSince;
	public int Tries;
	public (System.Numerics.Vector3 Spot, int Face, string Why)? Bed;
	/// <summary>
	/// Beds that failed, by column, so they are not chosen again in this run.
	/// </summary>
	public readonly System.Collections.Generic.HashSet<(int X, int Y)> BadBeds = [];
	public readonly System.Collections.Generic.HashSet<string> NoBed = [];
	public System.Numerics.Vector3 Stand;
	public (float x, float y, float z, string kind)? Before;
	public (float x, float y, float z, string kind)? Known;
	public bool KnownSet;
	public System.Numerics.Vector3 LastSetPos;
	/// <summary>
	/// Far in the past so a fresh run never counts as recently set.
	/// </summary>
	public double LastSetAt = -1e9;
	public string LastSetKey = "";
	public (string Key, System.Numerics.Vector3 Spot, string Name, double At)? Answer;
	public System.Numerics.Vector3? WorldSpawn;
	public (float x, float y, float z, string kind)? DiedSpawn;
	public System.Numerics.Vector3 DiedAt;
	public bool DiedChecked;
	public bool DiedInFight;
}
