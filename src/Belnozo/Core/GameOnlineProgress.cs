/*
 * Takes the server's journal into the game each tick: its achievement state, then unlocks shown
 * with their rewards, update-note offers, and the lines of paid notes told as notices.
 */
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

// The journal online is the server's: its state, its unlocks and its update notes are taken here.
public sealed partial class Game
{
    private void TickOnlineProgress(OnlineSession session)
    {
        // The state is applied only when the session has heard a new one since the last take, so
        // an unchanged state is not applied again on every tick.
        if (session.ServerAchievements is { } state &&
            session.StatesHeard != _progressStatesTaken)
        {
            _progressStatesTaken = session.StatesHeard;
            _achievements.ApplyState(state.Earned, state.CountsByName(), state.Bosses);
        }

        // Each queue is drained to empty, so everything that arrived since the last tick is
        // handled now.
        while (session.Unlocks.TryDequeue(out AchievementUnlocked unlocked))
        {
            var reward = new AchievementReward
            {
                Experience = unlocked.Experience,
                Points = unlocked.Points,
                Coins = unlocked.Coins,
            };
            _achievements.ShowUnlocked(unlocked.Id, reward);
        }

        while (session.NoteOffers.TryDequeue(out NotesPending pending))
        {
            _updateNotes.Offer(pending.Versions);
        }

        while (session.NotePayments.TryDequeue(out NotesPaid paid))
        {
            foreach (string line in paid.Lines)
            {
                Told(line);
            }
        }
    }
}
