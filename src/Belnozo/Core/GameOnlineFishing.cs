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

/// <summary>Fishing online: the kitchen screens wired to the session while it is live, and the
/// session's word on the line, the kitchen and the residents heard each frame.</summary>
public sealed partial class Game
{
	/// <summary>One line's fishing flow: the cast is asked of the host first, then the shadows arrive from the
	/// host's clock and the verdict at the landing. Live only while joined.</summary>
	private bool OnlineFishingLive => this.Online && OnlineInPlay && _online is { Now: OnlineSession.Phase.Joined };

	/// <summary>Wires the oven, mill and furnace screens to the session's kitchen for as long as online
	/// fishing is live: one property, set once here, read at the call sites.</summary>
	private void WireOnlineFishing()
	{
		// The link reads the session each time it is used, so it stops working as soon as online
		// fishing ends, with no rewiring needed.
		var link = new OnlineKitchenLink(() => OnlineFishingLive ? _online : null, () => _player);
		_ovenScreen.Link = () => OnlineFishingLive ? link : null;
		_millScreen.Link = () => OnlineFishingLive ? link : null;
		_furnaceScreen.Link = () => OnlineFishingLive ? link : null;
	}

	/// <summary>Applies the host's answers: casts, landings and broken lines, the next shadows, the kitchen
	/// verdicts; and seats the residents near the player.</summary>
	private void TickOnlineFishing(OnlineSession session, float dt)
	{
		while (session.FishAnswers.TryDequeue(out var a))
		{
			switch (a.Kind)
			{
				// This guard must stay first: an answer for an older cast, or one arriving after
				// the wait was given up, is dropped before the accept or refuse arms can change
				// the state of the current cast.
				case FishAnswerKind.Cast when a.Cast != _fishCast || _fishAsk != FishAsk.Asking: break; // moot
				case FishAnswerKind.Cast when a.Outcome == FishOutcome.Done:
					_fishAsk = FishAsk.Accepted;
					// Bait is capped at 2 so a larger byte from the host never becomes a bait
					// quality past the top one.
					_castBait = (BaitQuality)Math.Min((int)a.Bait, 2);
					// Index 0 is the first shadow's timing; later shadows take theirs from the
					// FishNexts queue below.
					_fishTimingIndex = 0; // this cast's own timing, announced once and then every new shadow's
					_fishTiming = new FishTiming(a.Wait, a.Approach);
					break;
				case FishAnswerKind.Cast:
					_fishAsk = FishAsk.None;
					_fishRefusal = a.Line.Length > 0 ? a.Line : "THE SERVER WILL NOT LET YOU CAST";
					break;
				case FishAnswerKind.Landed when a.Cast == _fishCast: _fishLandAnswer = a; break;
				case FishAnswerKind.Strike when a.Cast == _fishCast && a.Outcome != FishOutcome.Done:
					EndLineByServer(a); // the strike broke the line
					break;
				case FishAnswerKind.Ended when a.Cast == _fishCast: EndLineByServer(a); break;
			}
		}
		while (session.FishNexts.TryDequeue(out var next))
		{
			// Only the current cast is taken, and an index below the last one heard is ignored, so
			// a late announcement never overwrites a newer shadow's species or timing. An equal
			// index replaces the earlier one.
			if (next.Cast == _fishCast && next.Index >= _fishToldIndex)
			{
				_fishToldIndex = next.Index;
				_fishTold = FishBook.All.FirstOrDefault(f => string.Equals(f.Id, next.Species, StringComparison.Ordinal));
				_fishTimingIndex = next.Index;
				_fishTiming = new FishTiming(next.Wait, next.Approach);
			}
		}
		while (session.KitchenResults.TryDequeue(out var k))
			if (k.Outcome != KitchenOutcome.Done)
				Told((k.Line.Length > 0 ? k.Line : k.Outcome == KitchenOutcome.TooFast ? "SLOW DOWN" : "NOT NOW"));

		// Residents near the player are seated twice a second, not every frame.
		_residentsIn -= dt;
		// Seating residents runs at most twice a second, not every frame.
		if (_residentsIn <= 0)
		{
			_residentsIn = 0.5f;
			if (OnlineInPlay) _pois.SeatResidentsNear(_player.Position);
		}
	}
}
