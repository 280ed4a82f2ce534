using System.Collections.Concurrent;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.World;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Online;
using IInputKeyboard = Silk.NET.Input.IKeyboard;
using Key = Silk.NET.Input.Key;
using MouseButton = Silk.NET.Input.MouseButton;

namespace Belnozo.Core;

public sealed partial class Game
{
    #region the world boss

    /// <summary>
    /// Whether the fight running is the world boss fought online.
    /// </summary>
    private bool InOnlineWorldBoss => _worldBoss is { Online: true };

    /// <summary>How long a fight taken up waits for the server to admit its scene before it is given up.</summary>
    private const float WorldBossAdmitSeconds = 10f;

    /// <summary>
    /// One frame of the online world boss: the ally's side first, then the answers
    /// and the begins the server sent, then the wait for the server's admission -
    /// launched once admitted, given up after ten seconds without it.
    /// </summary>
    private void TickOnlineWorldBoss(OnlineSession session, float dt)
    {
        // The ally's side runs first, so an invitation is taken up before this frame's own begins
        // are weighed.
        TickOnlineWorldBossAlly(session);
        while (session.BossAnswers.TryDequeue(out BossAnswer answer))
        {
            HearBossAnswer(answer);
        }
        while (session.BossBegins.TryDequeue(out BossBegin begin))
        {
            TakeUpTheFight(session, begin);
        }
        // Only an online run that has not launched waits here.
        if (_worldBoss is not { Online: true, Launched: false } run)
        {
            return;
        }
        if (run.Admitted)
        {
            LaunchTheFight(run);
            return;
        }
        // The wait adds up frame time. Past the admit seconds, about 600 frames at 60 per second,
        // the fight is given up.
        run.Waited += dt;
        if (run.Waited > WorldBossAdmitSeconds) AbandonTheFight(session, run, "THE SERVER WOULD NOT START THE FIGHT");
    }

    /// <summary>
    /// One begin from the server: the fight is begun when nothing stands in its way,
    /// otherwise it is declined with the reason, which is also told to the player,
    /// so the server does not wait for a player who never comes.
    /// </summary>
    private void TakeUpTheFight(OnlineSession session, BossBegin begin)
    {
        bool taken = _worldBoss is not null;
        bool inPlay = OnlineInPlay && _worldStarted && _intro is null;
        bool alive = _player.IsAlive;
        bool inScene = InStoryPhase || Story.Phase.Scene is not null;
        bool tooBusy = _cutscene is not null || _nap is not null;
        bool underground = _dungeons.Inside is not null;
        string? why = WorldBossOnline.WhyNot(taken, inPlay, alive, inScene, tooBusy, underground,
            _mobDatabase.Find(begin.Design) is { IsWorldBoss: true, WorldBoss: not null });
        if (why is null)
        {
            // A begin can still fail to leave an online run. That is treated as a refusal with its
            // own reason.
            BeginWorldBossFight(_mobDatabase.Find(begin.Design), begin);
            if (_worldBoss is { Online: true })
            {
                return;
            }
            why = "THE FIGHT COULD NOT BEGIN";
        }
        // Every path that does not return above declines the ticket, so the server is never left
        // waiting.
        session.SendBossReport(begin.Ticket, BossReportKind.Declined);
        Told("THE GAMEMAKER STARTED A FIGHT YOU COULD NOT TAKE UP - " + why);
        Console.WriteLine($"World boss: ticket {begin.Ticket} declined - {why}.");
    }

    /// <summary>The server lets the online fight start.</summary>
    private void WorldBossAdmitted()
    {
        if (_worldBoss is { Online: true } run)
        {
            run.Admitted = true;
        }
    }

    /// <summary>
    /// A fight this game took up but the server did not start: the run is dropped,
    /// the server is told it was left, and the keeper is told why.
    /// </summary>
    private void AbandonTheFight(OnlineSession session, WorldBossRun run, string why)
    {
        _worldBoss = null;
        session.SendBossReport(run.Ticket, BossReportKind.Left);
        Told(why);
        Console.WriteLine($"World boss: ticket {run.Ticket} given up before it began - {why.ToLowerInvariant()}.");
    }

    /// <summary>
    /// The reports the fight's stage has made due - the isle reached and the win -
    /// each sent once. Offline there is nobody to report to.
    /// </summary>
    private void ReportTheFight(WorldBossRun run)
    {
        if (_online is not { } session)
        {
            return;
        }
        // Each due report is marked sent before it goes, so a later frame does not send it again.
        foreach (BossReportKind kind in WorldBossOnline.ReportsDue(
            run.Fight.Stage, run.ReportedIsle, run.ReportedWon))
        {
            if (kind == BossReportKind.IsleReached)
            {
                run.ReportedIsle = true;
            }
            else
            {
                run.ReportedWon = true;
            }
            session.SendBossReport(run.Ticket, kind);
        }
    }

    /// <summary>
    /// A fight that ends without a reported win or leave is reported left, once.
    /// </summary>
    private void ReportTheEnd(WorldBossRun run)
    {
        // A win already sent, or a leave already sent, means nothing more is sent. Offline,
        // nothing is sent at all.
        if (run.ReportedWon || run.ReportedLeft || _online is not { } session)
        {
            return;
        }
        run.ReportedLeft = true;
        session.SendBossReport(run.Ticket, BossReportKind.Left);
    }

    /// <summary>A report the server has answered: a paid win is said with its lines; any other refusal is logged.</summary>
    private void HearBossAnswer(BossAnswer answer)
    {
        if (answer.Verdict == BossVerdict.Paid)
        {
            // The lines are joined with three spaces. With no lines the text is empty and the
            // plain wording is used below.
            string names = string.Join("   ", answer.Lines);
            Console.WriteLine($"World boss: the win is paid - {names}.");
            // The caption changes only for the run this ticket belongs to.
            if (_worldBoss is { } run && run.Ticket == answer.Ticket)
            {
                run.CaptionSub = names.Length > 0 ? names + "   -   PRESS E TO GO HOME" : "PRESS E TO GO HOME";
                // The caption is held for 1000, so it stays until the player goes home.
                run.CaptionFor = 1000f;
            }
            foreach (string line in answer.Lines) _chat.Notice(line);
            Told(names.Length > 0 ? "THE FIGHT PAYS " + names : "THE FIGHT IS WON");
            return;
        }
        // An accepted report is quiet. Any other verdict is logged.
        if (answer.Verdict != BossVerdict.Accepted)
        {
            Console.WriteLine($"World boss: the server refused the report of the {answer.About}: {answer.Verdict}.");
        }
    }

    /// <summary>The server ended the online fight: it ends here as not won, its end already reported.</summary>
    private void EndTheFightByTheServer()
    {
        // Reported is true because the server itself ended the fight, so no leave goes back to it.
        if (_worldBoss is { Online: true })
        {
            EndWorldBossFight(won: false, serverEnded: true);
        }
    }
    #endregion
}
