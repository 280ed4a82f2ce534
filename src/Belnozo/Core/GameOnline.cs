using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The online half of the working: solo's features, pointed at a company that shares the map.
/// </summary>
public sealed partial class Game
{
	private bool OnlineCastBegin()
	{
		if (!Online) return true; // solo: nothing to ask
		// A cast id of zero means the send failed; it counts the same as having no session.
		if (!OnlineFishingLive || _online is not { } online
			|| (_fishCast = online.SendCast(_castSpot.Surface, (byte)_castBait)) == 0)
		{
			Told("NOT CONNECTED");
			return false;
		}
		// From here to the end every per-cast field is reset, so nothing from the last cast
		// carries over into this one.
		_fishAsk = FishAsk.Asking;
		_fishAskedFor = 0f;
		_fishRefusal = null;
		_fishToldIndex = -1;
		_fishTold = null;
		_fishTimingIndex = -1;
		_fishTiming = null;
		_fishShadows = 0;
		_fishLineOpen = false;
		_fishLandSent = _fishAwaitingCatch = false;
		_fishLandAnswer = null;
		return true;
	}

	private CastStep OnlineCastStep(float dt)
	{
		if (!Online) return CastStep.Go;
		switch (_fishAsk)
		{
			case FishAsk.Asking:
				_fishAskedFor += dt;
				// Four seconds without an answer counts as a lost connection, not one slow frame:
				// the cast is abandoned and cancelled.
				if (_fishAskedFor >= 4f) // the wire is gone for good, not for a frame: let go
				{
					OnlineLineAbandoned();
					Told("THE SERVER DID NOT ANSWER");
					return CastStep.Cancel;
				}
				return CastStep.Wait;
			case FishAsk.Accepted: return CastStep.Go; // the host took the cast already
			// A refusal shows its reason once and is then cleared, so the next cast starts with no
			// old message.
			default: // FishAsk.None: declined: surface the host's reason
				_fishAsk = FishAsk.None;
				if (_fishRefusal is { Length: > 0 } told) Told(told);
				_fishRefusal = null;
				return CastStep.Cancel;
		}
	}

	/// <summary>Says the line's over to the host (so the other anglers see it go) and stops waiting;
	/// a no-op once it's already done.</summary>
	private void OnlineLineAbandoned()
	{
		if (!Online || _fishAsk == FishAsk.None) return;
		// This is set before the report is sent, so a second call returns early and never sends a
		// second abandon.
		_fishAsk = FishAsk.None; // nobody may be waiting any more
		if (_online is { } session && OnlineFishingLive)
			session.SendReport(_fishCast, FishReportKind.Over, default);
	}

	private Func<FishSpecies> OnlineFishPicker()
	{
		if (!Online) return null;
		_fishLineOpen = true;
		_fishLureSent = _castSpot.Surface;
		_fishLureIn = WorldBossNameUnder;
		var spot = _castSpot;
		var bait = _castBait;
		int fishing = _player.Attributes.Fishing;
		// The host's species is used only while its announced index matches the shadows seen so
		// far; with no announced species for that shadow the local roll picks one, and null means
		// the shadow must wait for the host's name.
		return () => _fishToldIndex == _fishShadows
			? _fishTold ?? FishBook.Pick(spot.Water, spot.Biome, bait, fishing, _fishRandom)
			: null; // the shadow's name rides the server's roll
	}

	private Func<FishTiming?> OnlineFishTimer()
	{
		if (!Online) return null;
		// The host's timing for the shadow now in the water, once it has been announced.
		return () => _fishTimingIndex == _fishShadows ? _fishTiming : null;
	}

	/// <summary>A shadow surfaced in the simulation (the wait ran down, or the tug started): the count that keeps
	/// it and a preempting species' name in step with the simulation's own.</summary>
	private void OnlineFishAppeared()
	{
		if (!Online) return;
		// This count is what the announced indexes are compared with, so it must go up exactly
		// once per shadow the simulation shows.
		_fishShadows++;
		if (_online is { } session && _fishLineOpen)
			session.SendReport(_fishCast, FishReportKind.Appeared, default);
	}

	private bool OnlineStrike()
	{
		if (!Online) return false;
		if (_online is { } session && _fishLineOpen && _line is { } line)
			session.SendReport(_fishCast, FishReportKind.Strike, line.Lure);
		return true; // online: a tug already played is never replayed as a bite
	}

	/// <summary>Tells the host where the lure went, and that the cast ended if the rod was put away or
	/// walked off without landing.</summary>
	private void OnlineLineWatch(float dt)
	{
		if (!Online || !_fishLineOpen || _fishAwaitingCatch) return;
		if (_online is not { } session) return;
		// A landed line belongs to the landing report; never both for one cast.
		if (_line is { Now: FishingLine.Stage.Landed }) return;
		if (_line is { Out: true } l)
		{
			_fishLureIn -= dt;
			// Lure reports are spaced out by the countdown and sent only while hooked or fighting.
			bool mayTap = _fishLureIn <= 0f && l.Now is FishingLine.Stage.Fighting or FishingLine.Stage.Fighting;
			// 0.09 is 0.3 squared, so a lure that has drifted less than 0.3 voxels is not
			// reported.
			if (mayTap && Vector3.DistanceSquared(l.Lure, _fishLureSent) > 0.09f) // really moved (≥ 0.3 voxels)
			{
				_fishLureIn = WorldBossNameUnder;
				_fishLureSent = l.Lure;
				session.SendReport(_fishCast, FishReportKind.Lure, l.Lure);
			}
		}
		else // the rod was put away or the user walked off it without landing: host learns the cast ended
		{
			_fishLineOpen = false;
			_fishAsk = FishAsk.None; // nobody may be waiting on the word any more
			session.SendReport(_fishCast, FishReportKind.Over, default);
		}
	}

	/// <summary>Reports the landing to the host once, then waits for its verdict: the catch, or why it got away.</summary>
	private void OnlineLanding(FishingLine line, FishSpecies hooked, float dt)
	{
		if (_online is not { } session) return;
		// The landing report is sent once per cast; on the frames after that, this method only
		// counts the wait and checks for the answer.
		if (!_fishLandSent)
		{
			_fishLandSent = true;
			_fishAwaitingCatch = true;
			_fishLandWait = 0f;
			_fishLandAnswer = null;
			session.SendReport(_fishCast, FishReportKind.Landed, line.Lure);
		}
		_fishLandWait += dt;
		if (_fishLandAnswer is { } answer)
		{
			_fishLandAnswer = null;
			_fishAwaitingCatch = false;
			_fishLandSent = false;
			_fishLineOpen = false;
			_fishAsk = FishAsk.None;
			if (answer.Outcome == FishOutcome.Done)
			{
				// If the host names a species not in the book, the fish that was hooked locally is
				// used.
				var fish = FishBook.All.FirstOrDefault(f => string.Equals(f.Id, answer.Species, StringComparison.Ordinal))
					?? hooked;
				_fishCatchXp = answer.Xp;
				// The host's count is held between 1 and 2, so zero becomes a single fish and
				// nothing larger than a double catch is shown.
				_fishCatchCount = Math.Clamp((int)answer.Count, 1, 2);
				StartTheCatch(fish, line.Lure, _fishCatchCount);
			}
			else Told(answer.Line.Length > 0 ? answer.Line : "IT GOT AWAY...");
			_line = null;
			return;
		}
		// Four seconds with no verdict ends the line locally and gives no catch; _fishAsk is left
		// as it is here.
		if (_fishLandWait >= 4f) // the line went dead with the session: let go, nothing was earned
		{
			_fishAwaitingCatch = false;
			_fishLandSent = false;
			_fishLineOpen = false;
			Told("THE SERVER DID NOT ANSWER");
			_line = null;
		}
	}

	/// <summary>The credit for a shared catch lands with the player's own pocket moment: a sound, and the fish's
	/// name above their head.</summary>
	private void OnlinePocketed(CatchScene scene)
	{
		Sfx.Play("pickup", 0.7f, 1f);
		_entities.AddText(_player.Position + new Vector3(0, Player.Height + 0.5f, 0),
			FishingSkill.CaughtLine(scene.Fish.Name, scene.Count), Rarities.Colour(FishBook.RarityOf(scene.Fish)));
		if (scene.Count > 1)
			_entities.AddText(_player.Position + new Vector3(0, Player.Height + 0.95f, 0),
				"DOUBLE CATCH!", Widgets.Accent, 2.5f);
		if (_fishCatchXp > 0)
			_entities.AddText(_player.Position + new Vector3(0, Player.Height + 1.4f, 0),
				$"+{_fishCatchXp} XP", XpInk, 2.5f);
		_fishCatchXp = 0;
		_fishCatchCount = 1;
	}

	/// <summary>The host ended the line: stop waiting, reel in, and say why.</summary>
	private void EndLineByServer(FishAnswer answer)
	{
		_fishLineOpen = false;
		_fishAsk = FishAsk.None;
		_fishAwaitingCatch = false;
		_fishLandSent = false;
		if (_line is { Out: true } l) l.ReelIn();
		if (answer.Line.Length > 0) Told(answer.Line);
	}

	/// <summary>Remembers which station each open kitchen screen shows, and returns the action that rebinds
	/// each screen to that same station later.</summary>
	private Action HoldKitchenScreens()
	{
		string ovenPlace = _ovenScreen.Showing is { } oven ? KitchenRules.PlaceOf(_player, oven) : null;
		string millPlace = _millScreen.Showing is { } mill ? KitchenRules.PlaceOf(_player, mill) : null;
		// With no mill screen open, a batch time of 15 seconds is used; it only matters when
		// millPlace is set.
		float batch = _millScreen.Showing?.BatchSeconds ?? 15f;
		string furnacePlace = _furnaceScreen.Showing is { } fire ? FurnaceRules.PlaceOf(_player, fire) : null;
		// The places are captured now, so a screen rebinds to the station it showed even after the
		// player's stations have been rebuilt.
		return () =>
		{
			// Each screen follows the station it showed when this was called.
			if (ovenPlace is not null) _ovenScreen.Rebind(_player.OvenAt(ovenPlace));
			if (millPlace is not null) _millScreen.Rebind(_player.MillAt(millPlace, batch));
			if (furnacePlace is not null) _furnaceScreen.Rebind(_player.FurnaceAt(furnacePlace));
		};
	}
	/// <summary>
	/// The lines of everyone else's tackle: each a sagging wire from their own rod-tip to their lure wherever
	/// the host says it drifts, and a red and white float at its end, shaken while they fight a fish.
	/// </summary>
	private void DrawRemoteAnglers(Matrix4x4 vp, int width, int height)
	{
		if (!Online || _online is not { } session || session.Anglers.Count == 0) return;
		foreach (RemotePlayer audience in _remotes.All)
		{
			if (!audience.Visible || !session.Anglers.TryGetValue(audience.NetId, out var angler)) continue;
			// While unreeling or after a catch there is no line out, so nothing is drawn.
			if (angler.State is AnglerState.Unreeling or AnglerState.Catch) continue; // no line to give
			if (_scene.RemoteRodTip(audience.NetId) is not { } tip) continue;
			bool fighting = angler.State == AnglerState.Fighting;
			var lure = angler.Lure + new Vector3(0, fighting ? -0.18f : 0.05f * MathF.Sin(_elapsed * 2.2f + audience.NetId), 0);
			float gap = Vector3.Distance(tip, lure);
			// A fighting fish pulls the line tight, so it has no sag.
			float sag = fighting ? 0f : gap * SharkDiveShare;
			Vector2? prev = null;
			for (int i = 0; i <= 10; i++)
			{
				float f = i / 10f;
				// The droop is a parabola, 4·f·(1−f), which is 0 at both ends and 1 at the middle;
				// with a sag of 2, the midpoint hangs 2 voxels low. A point off screen breaks the
				// line so that no segment is drawn across the gap.
				if (!OnScreen(Vector3.Lerp(tip, lure, f) - new Vector3(0, sag * 4f * (f * (1f - f)), 0), vp, width, height, out var p)) { prev = null; continue; }
				if (prev is { } q) _ui.Line(q, p, 1.4f, TheirLineInk);
				prev = p;
			}
			if (!OnScreen(lure, vp, width, height, out var center)) continue;
			float px = PixelsPer(lure, vp, width, height);
			// The float is at least 3 pixels across, so it can still be seen far away.
			float half = MathF.Max(3f, WorldScale.ToVoxels(0.1f) * px);
			if (fighting) center += new Vector2(MathF.Sin(_elapsed * 47f), MathF.Cos(_elapsed * 39f)) * half * HowlNoseUp;
			for (int i = 0; i < UndergroundFramesToGate; i++)
			{
				float a0 = i / 12f * MathF.PI * 2f, a1 = (i + 1) / 12f * MathF.PI * 2f;
				var p0 = center + new Vector2(MathF.Cos(a0), MathF.Sin(a0)) * half;
				var p1 = center + new Vector2(MathF.Cos(a1), MathF.Sin(a1)) * half;
				// Each slice is coloured by the sine of its middle angle, which splits the float
				// into a red half and a white half.
				bool red = MathF.Sin((a0 + a1) * 0.5f) < 0;
				_ui.Polygon(center, p0, p1, p1,
					(red ? BobberRed : BobberWhite) with { W = fighting ? 0.7f : 1f });
			}
		}
	}

	private bool OnlineTownsLive => this.Online && OnlineInPlay && _online is not null;

	/// <summary>Buying a home online is the host's to settle; the purchase always goes ahead here.</summary>
	private bool OnlineHomePurchase(HomeSignFeature sign)
	{
		// Offline, the purchase goes ahead locally; online, the host settles it, and this still
		// returns true.
		if (!OnlineTownsLive) return true;
		_online.SendHome(new HomeRequest { Kind = HomeAsk.Buy, X = sign.HomeX, Z = sign.HomeZ });
		return true;
	}

	private void OnlineHomeSay(HomeAsk kind, HomeSignFeature sign, string name = "")
	{
		if (!OnlineTownsLive) return;
		_online.SendHome(new HomeRequest { Kind = kind, X = sign.HomeX, Z = sign.HomeZ, Name = name });
	}

	/// <summary>The home's furniture is kept here at once, and sent to the host while online.</summary>
	private void OnlineFurnished(SavedHome deed, List<BuildingFurnitureItem> arranged)
	{
		// The furniture is stored and synced locally first, so the change stays even when offline.
		_homes.SetFurniture(deed, arranged);
		SyncPersonalHomes();
		if (!OnlineTownsLive) return;
		_online.SendHome(new HomeRequest
		{
			Kind = HomeAsk.Furnish,
			X = deed.X,
			Z = deed.Z,
			Furniture = arranged.Select(item => FurnitureLine.Of(item)).ToList(),
		});
	}

	private void OnlineSell(SavedHome deed)
	{
		if (!OnlineTownsLive) return;
		_online.SendHome(new HomeRequest { Kind = HomeAsk.Sell, X = deed.X, Z = deed.Z });
	}

	/// <summary>Ask the host what the town board says; the board asked is remembered for the answer.</summary>
	private void OnlineAskBoard(TownBoardFeature board)
	{
		if (!OnlineTownsLive) return;
		// The board is stored so that the host's answer can be matched to the board that asked.
		_boardAsked = board;
		_online.SendTown(new TownRequest { Kind = TownAsk.AskBoard, X = board.SiteX, Z = board.SiteZ });
	}
}
