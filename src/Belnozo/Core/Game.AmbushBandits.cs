/*
 * Runs the roadside ambush and what surrounds it. Bandits are spawned around the ambush stop, and
 * the captain shoots at them until he falls. The girl's and captain's bodies are kept in place as
 * their ground comes and goes. The fight can be finished or restarted, and a ring holds the player
 * in while it runs; the meter and blackout are drawn on top. The farm's calm and song and the gear
 * quest's resume are kept here too. The AmbushRun and JourneyRun passed in, _ambushRandom,
 * _savedAmbush and _layAmbushPending are the shared state, and TickAftermath lays a saved ambush
 * back down before KeepTheBodies, which needs Stop set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>Title / playing / paused and the places a run can end at.</summary>
public sealed partial class Game : IDisposable
{
	/// <summary>Sends one bandit out of the grass, at a bearing if one is given.</summary>
	void SendArrival(AmbushRun ambush, float? bearing = null)
	{
		// Stamped first, so the arrival time is recorded even when the spawn below fails.
		ambush.LastArrivalAt = ambush.FightClock;
		Vector3? found = null;
		// Up to five tries: the first uses the given bearing if any, later ones a random heading.
		// A place counts only if exactly one spot comes back and it lies at least 10 m flat from
		// the player.
		for (var attempt = 0; attempt < 5 && found is null; attempt++)
		{
			var heading = attempt == 0 && bearing is { } given ? given : (float)(_ambushRandom.NextDouble() * MathF.Tau);
			// The load check varies only x and z; the height is always taken from the stop.
			var places = Belnozo.Core.Intro.Ambush.WavePlaces(ambush.Stop, heading, 1, (x, z, y) => SurfaceTopAt(x, z, y), IsWetAt,
				(x, z) => _world!.IsLoaded((int)MathF.Floor(x), (int)MathF.Floor(ambush.Stop.Y), (int)MathF.Floor(z)),
				_ambushRandom, WordPixelMetres, 23f);
			if (places is { Count: 1 } && WolfPack.FlatMetres(places[0], _player.Position) >= 10f)
			{
				found = places[0];
			}
		}

		Vector3 at;
		if (found is { } place)
		{
			at = place;
		}
		else
		{
			// Fallback when all five tries fail: step from the stop along its flat offset from the
			// player, scaled by V(WordPixelMetres). A near-zero offset, with the player on the
			// stop, is swapped for UnitX so the bandit does not land on the stop itself.
			var away = WrenScene.Flat(ambush.Stop - _player.Position);
			if (away.LengthSquared() < 0.0001f)
			{
				away = Vector3.UnitX;
			}

			at = ambush.Stop + away * V(WordPixelMetres);
			at.Y = SurfaceTopAt(at.X, at.Z, ambush.Stop.Y);
		}

		// Post-increment, so the first arrival uses index 0 for design and rifle; Arrivals
		// advances even if the spawn then fails.
		var index = ambush.Arrivals++;
		var bandit = SpawnBandit(Belnozo.Core.Intro.Ambush.ArrivalDesign(index), at, Belnozo.Core.Intro.Ambush.ArrivalRifle(index));
		if (bandit == null)
		{
			return;
		}

		bandit.Alert();
		ambush.Bandits.Add(bandit);
		Sfx.PlayAt(bandit.Kind.Voice, bandit.Position, 0.8f, 1f);
		Console.WriteLine($"Quest: a bandit out of the grass ({index + 1}: {Belnozo.Core.Intro.Ambush.ArrivalDesign(index)}{(Belnozo.Core.Intro.Ambush.ArrivalRifle(index) ? ", rifle" : "")} {WolfPack.FlatMetres(at, _player.Position):F0} m off) - {OnTheField(ambush)} on the field.");
	}

	/// <summary>Sends a whole ring of bandits at once, evenly spread around the stop.</summary>
	void StandTheField(AmbushRun ambush, int count)
	{
		// A random start angle plus even steps: count 4 gives start, +π/2, +π and +3π/2. Each is
		// only the first bearing SendArrival tries, and a count of 0 sends nobody.
		var start = (float)(_ambushRandom.NextDouble() * MathF.Tau);
		for (var i = 0; i < count; i++)
		{
			SendArrival(ambush, start + i * MathF.Tau / count);
		}
	}

	Belnozo.Entities.Mob? SpawnBandit(string design, Vector3 at, bool rifle = false)
	{
		// Fallback chain: the first of the requested design and three others known to both the mob
		// database and the entity registry; null when none is.
		var name = new[] { design, "settler", "blacksmith_2", "bandit" }
			.FirstOrDefault(d => _mobDatabase!.Find(d) != null && _entities!.ResolveNamed(d) is not null);
		if (name == null || _entities!.ResolveNamed(name) is not { } kind || _mobDatabase!.Find(name) is not { } blueprint)
		{
			return null;
		}

		// Feet settled onto the ground then lifted 0.05; the stat scales come from the design and
		// the blueprint's health and damage.
		var bandit = _entities.SpawnAt(kind, SettleFeet(at, kind) + Vector3.UnitY * 0.05f, 1, true,
			Belnozo.Core.Intro.Ambush.ScalesFor(design, blueprint.HealthPoints, blueprint.DamagePoints));
		_entities.ApplyDesign(bandit, blueprint);
		bandit.Hunts = true;
		// Replaces the blueprint's loot with an empty list.
		bandit.LootTable = new List<LootEntry>();
		if (rifle && _items!.Find("steel_jaeger_rifle") is { } gun)
		{
			bandit.Outfit?.Equip(gun.Clone());
		}

		return bandit;
	}

	/// <summary>The captain turns on the nearest foe he can see and fires his pistol at it.</summary>
	void FatherFights(JourneyRun run, AmbushRun ambush, float dt)
	{
		if (run.Father is not { IsAlive: true } father)
		{
			return;
		}

		// Reasserted every tick while he lives, so he stands and fights where he is.
		father.Scripted = true;
		father.Pinned = false;
		father.Seated = false;
		father.Halt();
		var eye = father.Position + Vector3.UnitY * V(0.5f);
		Belnozo.Entities.Mob? target = null;
		// Only foes closer than V(30) with a clear line from eye height qualify, bandits and squad
		// alike; the nearest wins.
		var nearest = V(30f);
		foreach (var foe in ambush.Bandits.Concat(ambush.Squad))
		{
			if (!foe.IsAlive)
			{
				continue;
			}

			var metres = Vector3.Distance(foe.Position, father.Position);
			if (metres < nearest && WolfPack.ClearLine(eye, foe.Position, IsCameraBlocked, V(HowlNoseUp)))
			{
				nearest = metres;
				target = foe;
			}
		}

		father.Aiming = target != null;
		if (target == null)
		{
			return;
		}

		father.TurnToward(target.Position, dt, 9f);
		// Pitch is the height difference over the straight-line distance, floored at 0.1 to avoid
		// dividing by zero.
		father.AimPitch = MathF.Atan2(target.Position.Y - father.Position.Y, MathF.Max(0.1f, nearest));
		if (father.FireRecoil > 0)
		{
			// Recoil decays at 3 per second, so the 1 set by a shot is gone in a third of a
			// second.
			father.FireRecoil = MathF.Max(0, father.FireRecoil - dt * 3f);
		}

		ambush.FatherShootIn -= dt;
		if (ambush.FatherShootIn > 0)
		{
			return;
		}

		// Next interval: DazeMuffleShare plus a random share of WorldBossNameUnder, all scaled by
		// IntroFunnelBoost.
		ambush.FatherShootIn = IntroFunnelBoost * (DazeMuffleShare + WorldBossNameUnder * (float)_ambushRandom.NextDouble());
		var muzzle = eye + new Vector3(MathF.Cos(father.Facing), 0, MathF.Sin(father.Facing)) * V(0.6f);
		father.FireRecoil = 1f;
		Sfx.PlayAt("pistol_fire", muzzle, 0.95f, 1f);
		_entities!.SpawnSmoke(muzzle, WrenScene.Flat(target.Position - muzzle), 0.8f, new Vector3(DazeMuffleShare, DazeMuffleShare, 0.82f), 4);
		_scene?.ExtraGlows.Add((muzzle, V(GrabBegins), new Vector4(1f, 0.8f, HowlNoseUp, GravesLookAside)));
		// A 60% chance to hit for 7 damage, pushed along the flat line from the captain to the
		// target.
		if (_ambushRandom.NextDouble() < 0.6f)
		{
			target.ApplyDamage(7f, WrenScene.Flat(target.Position - father.Position) * V(2f), null);
			Sfx.PlayAt("ball_impact", target.Position, 0.8f, 1f);
		}
	}

	/// <summary>The captain goes down: cut down by the squad, shot in sight, or by a rifle from the grass.</summary>
	void FatherFalls(JourneyRun run, AmbushRun ambush, bool cutDown, bool shotSeen = false)
	{
		// Set before the null check, so the fight counts him down and records it even when his
		// body is not present.
		ambush.FatherDown = true;
		ambush.SquadReleaseIn = ChestClearMetres;
		if (run.Father is not { } father)
		{
			RecordTheAmbush(ambush);
			return;
		}

		father.Aiming = false;
		father.Scripted = true;
		father.Spared = true;
		father.Halt();
		if (AnimationLibrary.TryGet("collapse") is { } collapse)
		{
			father.Animation.Start(collapse, null);
		}

		Sfx.PlayAt(father.Kind.Hurt, father.Position, 1f, 1f);
		// Three cases: shotSeen plays only the impact; neither flag plays a musket shot 16 m off
		// along the squad bearing, then the impact; cutDown plays neither.
		if (shotSeen)
		{
			Sfx.PlayAt("ball_impact", father.Position, GravesLookAside, 1f);
		}
		else if (!cutDown)
		{
			var bearing = Belnozo.Core.Intro.Ambush.SquadBearing(father.Feet, _player.Position);
			var shot = father.Position + new Vector3(MathF.Cos(bearing), 0.15f, MathF.Sin(bearing)) * V(16f);
			Sfx.PlayAt("musket_fire", shot, 0.7f, 1f);
			Sfx.PlayAt("ball_impact", father.Position, GravesLookAside, 1f);
		}

		// Kept so KeepTheBodies respawns him lying where he fell.
		ambush.FatherAt = father.Feet;
		RecordTheAmbush(ambush);
		Told("BRAM HAS FALLEN");
		Console.WriteLine("Quest: Bram is down - " + (cutDown ? "cut down by the squad" : shotSeen ? "shot by the rifleman out of the grass" : "a rifle from the grass") + ".");
	}

	/// <summary>Keeps the girl on the wagon's bench and the captain at the stop, respawning either once their ground is loaded.</summary>
	void KeepTheBodies(JourneyRun run, AmbushRun ambush)
	{
		// References to mobs no longer in the entity list are dropped so the code below can
		// respawn them.
		if (run.Girl is { } girl && !_entities!.Mobs.Contains(girl))
		{
			run.Girl = null;
		}

		if (run.Father is { } father && !_entities!.Mobs.Contains(father))
		{
			run.Father = null;
		}

		// Once she is taken she is dismissed, and the respawn below never brings her back because
		// it checks WrenTaken.
		if (ambush.WrenTaken && run.Girl is { } taken)
		{
			_entities!.Dismiss(taken);
			run.Girl = null;
		}

		if (run.Girl == null && !ambush.WrenTaken && run.Wagon is { } wagon
			&& _world!.IsLoaded((int)wagon.Position.X, (int)wagon.Position.Y, (int)wagon.Position.Z))
		{
			run.Girl = SpawnWren(wagon.Position, Vector3.UnitX);
			if (run.Girl is { } wren)
			{
				wren.Pinned = true;
				LieDown(wren, "collapse-seated");
			}
		}

		// Re-placed on every call at the bench seat, facing opposite the wagon, so she follows the
		// wagon as it moves.
		if (run.Girl is { } seated && run.Wagon is { } bench && _scene != null)
		{
			seated.Seated = false;
			seated.Pinned = true;
			seated.PlaceFeet(_scene.SeatedFeet(seated, OnMachine(bench, WrenBench)));
			seated.Facing = bench.Facing + MathF.PI;
		}

		if (run.Father == null && _world!.IsLoaded((int)ambush.Stop.X, (int)ambush.Stop.Y, (int)ambush.Stop.Z))
		{
			// A default FatherAt means no fall was recorded, so he stands V(1.8) along +X from the
			// stop.
			var at = ambush.FatherAt != default ? ambush.FatherAt : ambush.Stop + new Vector3(V(1.8f), 0, 0);
			run.Father = SpawnBram(at, Vector3.UnitX);
			if (run.Father is { } bram)
			{
				if (_items!.Find("briarhold_pistol") is { } pistol)
				{
					bram.Outfit?.Equip(pistol.Clone());
				}

				// A captain respawned after falling comes back already lying down.
				if (ambush.FatherDown)
				{
					LieDown(bram, "collapse");
				}
			}
		}
	}

	/// <summary>
	/// Starts the clip and ticks it past its end, so the body shows the final pose at once; the
	/// clip's events go into a throwaway list.
	/// </summary>
	static void LieDown(Belnozo.Entities.Mob body, string clip)
	{
		body.Scripted = true;
		body.Spared = true;
		body.Aiming = false;
		if (AnimationLibrary.TryGet(clip) is { } pose)
		{
			body.Animation.Start(pose, null);
			body.Animation.Tick(pose.Duration + 0.1f, new List<AnimEvent>());
		}
	}

	void FinishTheAmbush(JourneyRun run, AmbushRun ambush)
	{
		_quests!.Complete("survive_the_ambush", false);
		_quests.Finish();
		_music!.ForgetTheFight();
		// HelmDropped keeps the helm to one drop, placed loose by the player.
		if (!ambush.HelmDropped && _items!.Find("bandit_helm") is { } helm)
		{
			ambush.HelmDropped = true;
			_entities!.DropLoose(_player, helm.Clone());
			Console.WriteLine("Quest: the " + helm.Name + " lies by the captain.");
		}

		ambush.AftermathQuiet = SkippedSettleSeconds;
		// Remembers whether the score still plays, so TickAftermath can clear this once the song
		// ends.
		ambush.SongPlaysOut = _music.ScoreActive;
		RecordTheAmbush(ambush);
		run.Enter(JourneyStage.Done);
		Console.WriteLine(ambush.Fled.Count > 0
			? "Quest: the ambush survived, the bandits running - BACK ON YOUR FEET is over."
			: "Quest: the last of the bandits is down - BACK ON YOUR FEET is over.");
	}

	/// <summary>
	/// The ring a fight keeps the player in: none inside a dungeon or
	/// while flying, the ambush's own ring while its fight runs, else
	/// the payback arena.
	/// </summary>
	(Vector3 At, float Radius)? ArenaRing
	{
		get
		{
			// No ring inside a dungeon or in fly mode.
			if (_dungeons!.Inside != null || _player.FlyMode)
			{
				return null;
			}

			if (_journey is { Stage: JourneyStage.Fight, Ambush: { } fight })
			{
				// The ambush's 26-unit ring applies only once Stop is placed; otherwise
				// PaybackArena is used, which may itself be null.
				if (fight.Stop != default)
				{
					return (fight.Stop, 26f);
				}
			}

			return PaybackArena;
		}
	}

	void KeepToTheArena()
	{
		if (ArenaRing is not { } ring || !_player.IsAlive)
		{
			_arenaInside = false;
			return;
		}

		var edge = V(ring.Radius);
		var across = new Vector2(_player.Position.X - ring.At.X, _player.Position.Z - ring.At.Z).Length();
		// EdgeHolds gets the flat distance, the edge, a V(10) band and whether the player was or
		// is inside. _arenaInside stays true while it holds, and the message shows only when
		// HoldInside also acts, at most once every 5 seconds.
		var holds = EdgeHolds(across, edge, V(10f), _arenaInside || across <= edge);
		_arenaInside = across <= edge || holds;
		if (!holds || !_player.HoldInside(ring.At, edge))
		{
			return;
		}

		if (_elapsed - _arenaToldAt >= 5f)
		{
			_arenaToldAt = _elapsed;
			Told("THERE IS NO RUNNING FROM THIS");
		}
	}

	void QueueArenaEdge()
	{
		if (ArenaRing is not { } ring || !_player.IsAlive)
		{
			return;
		}

		QueueEdgeMark(ring.At, ring.Radius);
	}

	/// <summary>
	/// A few steps behind the ambush's stop, on the ground, while the
	/// fight runs - or null.
	/// </summary>
	Vector3? AmbushRespawnAnchor()
	{
		// Null unless the fight stage runs with an ambush whose Stop has been placed.
		if (_journey is not { Stage: JourneyStage.Fight, Ambush: { Stop: var stop } ambush } || stop == default)
		{
			return null;
		}

		// Six units behind the stop's facing, snapped to the surface at the stop's height.
		var ahead = new Vector3(MathF.Cos(ambush.StopFacing), 0, MathF.Sin(ambush.StopFacing));
		var standing = stop - ahead * V(6f);
		standing.Y = SurfaceTopAt(standing.X, standing.Z, stop.Y);
		return standing;
	}

	void DrawAmbushMeter(int w, int h)
	{
		if (_journey is not { Ambush: { } ambush })
		{
			return;
		}

		if (_screen == Screen.None && ambush.Dying < 0
			&& (_journey.Stage == JourneyStage.Fight || _journey.Stage == JourneyStage.Done))
		{
			// The fill ramps from 0 to 1 over the first 0.6 s of the fight clock. In Done it stays
			// full until clock 3 and fades by 4: at 3.5, (4 - 3.5) / 1 gives 0.5.
			var eased = _journey.Stage == JourneyStage.Done ? _journey.Clock : 0;
			var filled = Math.Clamp(ambush.FightClock / 0.6f, 0f, 1f)
				* Math.Clamp((4f - eased) / 1f, 0f, 1f);
			if (filled > 0)
			{
				var (songAt, songLength) = SongClock(ambush);
				var at = Belnozo.Core.Intro.Ambush.Meter(songAt, songLength, _journey.Stage == JourneyStage.Done);
				DrawOutrun(_widgets!.Ui, w, at, filled, _elapsed, "SURVIVE THE AMBUSH");
			}
		}

		// The blackout is drawn whatever the screen or stage, as a full-screen black rect with
		// alpha `sinking`.
		var sinking = Belnozo.Core.Intro.Ambush.Blackout(ambush.Dying, ambush.Reviving, IntroTuning.Current);
		if (sinking > 0)
		{
			_widgets!.Ui.Rect(0, 0, w, h, new Vector4(0, 0, 0, sinking));
		}
	}

	/// <summary>
	/// Lays the saved ambush back down where it stood, with the wagon
	/// and the wreck. False while its ground hasn't loaded yet; the
	/// caller tries again next tick.
	/// </summary>
	bool LayTheAmbushAgain(JourneyRun run, AmbushRun ambush)
	{
		// No saved ambush returns true so the caller stops retrying. Fields are copied before the
		// load check, so each retry copies them again.
		var saved = _savedAmbush;
		if (saved is null)
		{
			return true;
		}

		ambush.Stop = new Vector3(saved.X, saved.Y, saved.Z);
		ambush.StopFacing = saved.Facing;
		ambush.WagonAt = new Vector3(saved.WagonX, saved.WagonY, saved.WagonZ);
		ambush.WagonFacing = saved.WagonFacing;
		ambush.FatherDown = saved.FatherDown;
		ambush.FatherAt = new Vector3(saved.FatherX, saved.FatherY, saved.FatherZ);
		ambush.WrenTaken = saved.WrenTaken;
		// An empty name means no report.
		ambush.Reported = string.IsNullOrEmpty(saved.ReportedName) ? null : (saved.ReportedX, saved.ReportedZ, saved.ReportedName);
		if (!_world!.IsLoaded((int)ambush.Stop.X, (int)ambush.Stop.Y, (int)ambush.Stop.Z))
		{
			return false;
		}

		// The old wagon is removed before a fresh one is placed; without the blueprint the wagon
		// stays null.
		if (run.Wagon != null)
		{
			_vehicles.Remove(run.Wagon);
		}

		run.Wagon = _machines.Find("story_wagon") is { } blueprint ? _vehicles.Place(blueprint, ambush.WagonAt, ambush.WagonFacing, true) : null;
		LayTheWreck(run, ambush);
		return true;
	}

	/// <summary>Starts the ambush fight over from its opening, score and quest included.</summary>
	void BeginTheFightAgain(JourneyRun run, AmbushRun ambush)
	{
		if (run.Stage != JourneyStage.Fight)
		{
			return;
		}

		var feeling = Path.Combine(Paths.Music, "story/The Bullet Strikes.mp3");
		// Scored only when the file exists and PlayScore succeeds; play starts 12 s in, matching
		// FightSongStart.
		ambush.Scored = File.Exists(feeling) && _music!.PlayScore(feeling, TimeSpan.FromSeconds(12), 0.6f, 1.6f);
		ambush.Arrivals = 0;
		ambush.LastArrivalAt = float.NegativeInfinity;
		ambush.OpeningPending = true;
		ambush.FightClock = 0;
		ambush.Jumped = true;
		ambush.FightSongStart = 12f;
		ambush.StartAt = AmbushRespawnAnchor() ?? ambush.Stop;
		// ??= keeps a kit already taken on an earlier attempt.
		ambush.Kit ??= CaptainsKit.Take(_player);
		IntroTuning.Load(Paths.ContentRoot);
		ambush.FatherDown = false;
		ambush.FatherBlows = 0;
		RecordTheAmbush(ambush);
		// The quest is handed out again only when it is the next one.
		if (_quests!.Next?.Id == "survive_the_ambush")
		{
			_quests.Give();
		}

		Console.WriteLine("Quest: the ambush again, from its opening.");
	}

	/// <summary>
	/// After the fight: lets the score go once it has played out, runs
	/// the bandits off, lays a pending ambush back down and keeps the
	/// bodies in place.
	/// </summary>
	void TickAftermath(JourneyRun run, float dt)
	{
		// The song is done when no score plays or it is within 0.25 s of its end: length 180 s at
		// position 179.8 s counts.
		var songClaimsThePlace = !_music!.ScoreActive
			|| (_music.ScorePosition is { } reeling && _music.ScoreLength is { } playing
				&& reeling >= playing - TimeSpan.FromSeconds(0.25));
		if (songClaimsThePlace && _music.ScoreActive)
		{
			_music.ReleaseScore();
		}

		if (run.Ambush is { } fight)
		{
			fight.AftermathQuiet = MathF.Max(0, fight.AftermathQuiet - dt);
			if (songClaimsThePlace)
			{
				fight.SongPlaysOut = false;
			}

			RunThemOff(fight, dt);
		}

		if (_layAmbushPending)
		{
			// Creates an AmbushRun if none exists, then returns early each tick until the ground
			// loads, skipping KeepTheBodies meanwhile.
			run.Ambush ??= new();
			if (!LayTheAmbushAgain(run, run.Ambush))
			{
				return;
			}

			_layAmbushPending = false;
			// A re-laid ambush always has the captain down.
			run.Ambush.FatherDown = true;
		}

		if (run.Ambush is { } again && again.Stop != default)
		{
			KeepTheBodies(run, again);
		}
	}

	/// <summary>
	/// Counts the journey from the stage just before Fight onward.
	/// </summary>
	bool FarmTutorial => StoryCalm.FarmTutorial(_quests!, _journey is not null && !(_journey.Stage < JourneyStage.Fight - 1));

	bool FarmHushesTheLand
	{
		get
		{
			if (_dungeons!.Inside == null && FarmTutorial && _storyFarm is { } farm)
			{
				// The hush reaches 110 m flat from the farm's centre, outside dungeons, during the
				// farm tutorial.
				return WolfPack.FlatMetres(farm.Centre, _player.Position) <= 110f;
			}

			return false;
		}
	}

	/// <summary>
	/// While the farm hushes the land no wild hunter spawns, and every
	/// half second the strays on it are swept off.
	/// </summary>
	void KeepTheFarmCalm(float dt)
	{
		if (!FarmHushesTheLand)
		{
			// Wild spawns come back only on leaving the hush, outside a dungeon, and when the
			// story itself doesn't hush the land.
			if (_farmHushed && _dungeons!.Inside == null && !StoryHushesTheLand)
			{
				_entities!.SuppressWildSpawns = false;
			}

			_farmHushed = false;
			return;
		}

		if (!_farmHushed)
		{
			// Zeroed on entering the hush, so the first sweep runs at once.
			_farmClearIn = 0;
		}

		_farmHushed = true;
		_entities!.SuppressWildSpawns = true;
		_farmClearIn -= dt;
		if (_farmClearIn > 0)
		{
			return;
		}

		_farmClearIn = 0.5f;
		var cast = StoryCast();
		// Copied first so dismissing mobs does not change the list being walked.
		foreach (var stray in _entities.Mobs.ToList())
		{
			if (LandingSweeps(stray, cast, _player.Position))
			{
				_entities.Dismiss(stray);
			}
		}
	}

	/// <summary>
	/// A farm song already playing holds a little past the farm's reach;
	/// a new one needs the farm's own radius to start.
	/// </summary>
	internal static bool FarmSongHolds(bool wasPlaying, float metres) => metres <= 110f
		|| (wasPlaying && metres <= 140f);

	bool TickFarmSong()
	{
		var metres = _storyFarm is { } farm ? WolfPack.FlatMetres(farm.Centre, _player.Position) : (float?)null;
		// Stored and returned in one step; with no farm the song is off. Via FarmSongHolds, 120 m
		// keeps a playing song but won't start one, and 150 m stops it.
		return _farmSong = metres is { } at && FarmSongHolds(_farmSong, at);
	}

	/// <summary>
	/// The story music is lowered to WorldBossNameUnder during the "jacket" cutscene.
	/// </summary>
	float StoryMusicLevel => _cutscene is { Name: "jacket" } ? WorldBossNameUnder : 1f;

	void ResetGear() => _gear = null;

	void RestoreGear()
	{
		// Resumes a gear run already on. Otherwise it starts one only when the ambush quest is
		// finished, the gear quest is not, and no quest is active.
		_gear = null;
		if (_quests!.IsOn("a_full_set_of_gear"))
		{
			_gear = new GearRun { Town = ReportedTown() };
		}
		else if (_quests.Finished("it_was_an_ambush") && !_quests.Finished("a_full_set_of_gear") && _quests.Active is null)
		{
			BeginTheGear(ReportedTown());
		}
	}

	/// <summary>
	/// The town the captain's report names: the fight's own record
	/// first, then the saved ambush, then the settlement nearest the
	/// wreck. Null when none of them names one.
	/// </summary>
	private (int X, int Z, string Name)? ReportedTown()
	{
		// The fight's own record wins, then the saved ambush's non-empty name.
		if (_journey?.Ambush?.Reported is { } asked)
		{
			return asked;
		}

		if (_savedAmbush is { ReportedName: { Length: > 0 } name } saved)
		{
			return (saved.ReportedX, saved.ReportedZ, name);
		}

		if (WreckPlace() is not { } wreck)
		{
			return null;
		}

		var sites = new List<SettlementSite>();
		// Settlements within 8 cells of the wreck's cell; the nearest by flat squared distance is
		// taken.
		_world!.Generator.Settlements.Collect(FeaturePlanner.CellOf((int)wreck.X), FeaturePlanner.CellOf((int)wreck.Z), 8, sites);
		if (sites.Count == 0)
		{
			return null;
		}

		var site = sites.MinBy(t => Vector2.DistanceSquared(new Vector2(t.X, t.Z), new Vector2(wreck.X, wreck.Z)))!;
		return (site.X, site.Z, site.Name);
	}

	void BeginTheGear((int X, int Z, string Name)? town)
	{
		// No run is made when the quest fails to start.
		if (!_quests!.Start(Quests.AFullSetOfGear))
		{
			return;
		}

		_gear = new GearRun { Town = town };
		Console.WriteLine("Quest: A FULL SET OF GEAR - the armorer in " + (town?.Name ?? "town") + ".");
	}
}
