using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// The benches online: the orders, the lessons, the points and the beds are asked of the server.
public sealed partial class Game
{
    /// <summary>Asks the shared game to set the spawn at a bed the player slept in.</summary>
    private void OnlineSlept(string kind)
    {
        if (!Online || kind != "bed" || !OnlineInPlay || _online is not { } session) return;
        uint seq = session.SendSlept();
        // A sequence of 0 means nothing was sent, and a 0 must never enter the pending set.
        if (seq == 0) return;   // nothing was sent: nothing to wait for
        // Caps the pending set. Answers that never come are dropped in bulk instead of growing the
        // set without bound.
        if (_sleepPending.Count > 4096) _sleepPending.Clear();
        _sleepPending.Add(seq);
    }

    /// <summary>Asks the shared game to spend one attribute point. The point is spent only at the answer.</summary>
    private void OnlineSpend(Attribute which)
    {
        if (!Online || !OnlineInPlay || _online is not { } session) return;
        uint seq = session.SendSpend(which);
        if (seq == 0) return;
        // Same cap as the sleep set, but smaller.
        if (_spendPending.Count > 256) _spendPending.Clear();
        _spendPending.Add(seq);
    }

    /// <summary>Asks the shared game to apply a training lesson; the answer is shown in the dialogue.</summary>
    private bool OnlineLesson(Villager person, TrainingOffer offer)
    {
        if (!Online) return false;
        // Online but not yet in play, the lesson is swallowed: returning true keeps the local path
        // from applying it offline.
        if (!OnlineInPlay || _online is not { } session) return true;
        var order = new BenchOrder { Work = BenchWork.Lesson, DesignId = offer.Id, Who = OnlineShopLink.Ref(person) };
        // Only the latest lesson's sequence is remembered. An answer to an earlier one is reported
        // as an ordinary bench line.
        _lessonSeq = session.SendBench(order);
        return true;
    }

    /// <summary>Sends a bench order when online. An order too large to send is reported locally.</summary>
    private bool OnlineBenchOrder(BenchOrder order)
    {
        if (!Online) return false;
        if (!OnlineInPlay || _online is not { } session) return true;
        if (order.Overfull) { Told("TOO LARGE TO MAKE ONLINE"); return true; }
        uint seq = session.SendBench(order);
        if (seq == 0) return true;
        if (order.Work == BenchWork.Salvage) _salvageSeq = seq;
        return true;
    }

    private void TickOnlineBenches(OnlineSession session)
    {
        while (session.SpendAnswers.TryDequeue(out var sp))
        {
            // Drops answers to asks we did not send or already cleared. A Done result stays
            // silent.
            if (!_spendPending.Remove(sp.Seq)) continue;
            if (sp.Outcome != ItemOutcome.Done) Told(sp.Line.Length > 0 ? sp.Line : BenchRequests.Words(sp.Outcome));
        }
        // Spawn answers are drained either way; only our own asks are reported.
        while (session.SpawnAnswers.TryDequeue(out var set))
        {
            // The story bot sees every spawn answer, not only ours.
            if (_bot is not null) StoryBotHeardSpawn(set);
            if (!_sleepPending.Remove(set.Seq)) continue;
            if (set.Outcome != ItemOutcome.Done) Told(set.Line.Length > 0 ? set.Line : BenchRequests.Words(set.Outcome));
        }
        while (session.BenchResults.TryDequeue(out var result))
        {
            string line = BenchRequests.Words(result.Outcome, result.Line);
            if (result.Outcome == ItemOutcome.Done && result.Xp > 0)
                _entities.AddText(_player.Position + new Vector3(0f, Player.Height + 1.4f, 0f), $"+{result.Xp} XP", XpInk, 2.5f);
            // A sequence of 0 never matches, so a result with no sequence cannot be taken for the
            // lesson's.
            if (result.Seq != 0 && result.Seq == _lessonSeq)
            {
                _lessonSeq = 0;
                if (_screen == Screen.Dialogue) _dialogue.Said(line, result.Outcome == ItemOutcome.Done);
                else if (line.Length > 0) Told(line);
            }
            else
            {
                // A salvage result is shown both in the salvage screen and as a told line.
                if (result.Seq == _salvageSeq && line.Length > 0) _salvage.Said(line);
                if (line.Length > 0) Told(line);
            }
        }
    }
}
