/*
 * Tracks story scenes and quest traffic, then town, home and job requests. While a scene runs,
 * InScene and SceneName hold it. BeginScene clears movement prediction and everyone seen; a scene
 * can then end through EndScene from the client or SceneEndedByServer. Story answers, quest pays
 * and the town queues each keep a bounded number of words, dropping the oldest. Home requests take
 * their numbers from Asked(), and town and job requests keep separate counters, which ClearTowns
 * resets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.World;
using LiteNetLib;
using LiteNetLib.Utils;

namespace Belnozo.Online;

public sealed partial class OnlineSession
{
    // Story and scenes

    public const int StoryQueueMax = 64;

    public bool InScene { get; private set; }
    public string? SceneName { get; private set; }
    public QuestState? ServerQuests { get; private set; }
    public StoryWorldRecord? StoryWorld { get; private set; }
    public int ScenesBegun { get; private set; }
    public int ScenesLeft { get; private set; }
    public int QuestReportsSent { get; private set; }
    public int StoryAnswersHeard { get; private set; }

    /// <summary>Enters a scene: the prediction and everyone else seen are set aside until it ends.</summary>
    public void BeginScene(ushort seq, string scene, Vector3 feet, bool send = true)
    {
        // With send false the local state is still cleared and counted; only the enter message is
        // left out.
        if (Now != Phase.Joined) return;
        InScene = true;
        SceneName = scene;
        ScenesBegun++;
        // Everything predicted or seen before the scene is cleared so nothing carries across.
        _owed = Vector3.Zero;
        _predicted.Clear();
        _teleport = null;
        _tracks.Clear();
        _remotes.Clear();
        Creatures.Clear(null);
        if (send)
            SendControl(w => new SceneEnter { Seq = seq, Scene = scene, Feet = feet }.Write(w));
    }

    /// <summary>
    /// Only the name changes: InScene, the prediction and everyone seen are left as they are, even
    /// if no scene is running.
    /// </summary>
    public void ChangeScene(ushort seq, string scene, Vector3 feet, bool send = true)
    {
        if (Now != Phase.Joined) return;
        SceneName = scene;
        if (send)
            SendControl(w => new SceneEnter { Seq = seq, Scene = scene, Feet = feet }.Write(w));
    }

    public void EndScene(ushort seq, Vector3 feet, float facing)
    {
        // Ending needs a scene but not a joined session; the local state is cleared either way and
        // only the leave message waits on being joined.
        if (!InScene) return;
        InScene = false;
        SceneName = null;
        ScenesLeft++;
        _owed = Vector3.Zero;
        _predicted.Clear();
        _teleport = null;
        ServerHealth = null;
        if (Now == Phase.Joined)
            SendControl(w => new SceneLeave { Seq = seq, Feet = feet, Facing = facing, FrameSeq = _seq }.Write(w));
    }

    public void SceneEndedByServer()
    {
        // Does the same bookkeeping as EndScene but sends no leave message and leaves _teleport as
        // it is.
        if (!InScene) return;
        InScene = false;
        SceneName = null;
        ScenesLeft++;
        _owed = Vector3.Zero;
        _predicted.Clear();
        ServerHealth = null;
    }

    public void SendScenePos(ushort seq, Vector3 feet)
    {
        // Positions are only sent while a scene is running.
        if (Now != Phase.Joined || !InScene) return;
        SendControl(w => new ScenePos { Seq = seq, Feet = feet }.Write(w));
    }

    public void SendQuestReport(QuestReport report)
    {
        if (Now != Phase.Joined) return;
        QuestReportsSent++;
        SendControl(w => report.Write(w));
    }

    private void HearStory(Msg msg, NetDataReader r)
    {
        switch (msg)
        {
            case Msg.StoryAnswer:
                StoryAnswersHeard++;
                var answer = StoryAnswer.Read(r);
                // An abandoned quest ends the scene here, before the answer is queued.
                if (answer.About == Belnozo.Online.StoryAnswers.Quest && answer.Verdict == StoryVerdict.Abandoned)
                    SceneEndedByServer();
                StoryAnswers.Enqueue(answer);
                while (StoryAnswers.Count > StoryQueueMax) StoryAnswers.Dequeue();
                break;
            case Msg.QuestState:
                ServerQuests = QuestState.Read(r);
                break;
            case Msg.QuestPaid:
                QuestPays.Enqueue(QuestPaid.Read(r));
                while (QuestPays.Count > StoryQueueMax) QuestPays.Dequeue();
                break;
            case Msg.StoryWorld:
                // The record is built from JSON text carried inside the message.
                StoryWorld = StoryWorldRecord.FromJson(StoryWorldTold.Read(r).Json);
                break;
        }
    }

    // Towns, homes and jobs

    public const int TownQueueMax = 256;
    private uint _townSeq;
    private uint _jobSeq;

    public int TablesHeard { get; private set; }
    public int HomeRequestsSent { get; private set; }
    public int TownRequestsSent { get; private set; }
    public int JobRequestsSent { get; private set; }
    public int TownWordsHeard { get; private set; }

    public uint SendHome(HomeRequest request)
    {
        if (Now != Phase.Joined) return 0;
        // Home requests share the Asked() counter with homestead asks, so their numbers
        // interleave.
        request.Seq = Asked();
        HomeRequestsSent++;
        SendControl(w => request.Write(w));
        return request.Seq;
    }

    public uint SendTown(TownRequest request)
    {
        if (Now != Phase.Joined) return 0;
        // Town and job requests have their own counters and do not hold back the character.
        request.Seq = ++_townSeq;
        TownRequestsSent++;
        SendControl(w => request.Write(w));
        return request.Seq;
    }

    public uint SendJob(JobRequest request)
    {
        if (Now != Phase.Joined) return 0;
        request.Seq = ++_jobSeq;
        JobRequestsSent++;
        SendControl(w => request.Write(w));
        return request.Seq;
    }

    private void HearTowns(Msg msg, NetDataReader r)
    {
        // Counted before the switch, so a message matching no case below still counts.
        TownWordsHeard++;
        switch (msg)
        {
            case Msg.HomeView:
                Keep(HomeViews, HomeView.Read(r));
                break;
            case Msg.TownState:
                Keep(TownStates, TownState.Read(r));
                break;
            case Msg.Board:
                Keep(BoardWords, BoardIs.Read(r));
                break;
            case Msg.Podium:
                Keep(PodiumWords, PodiumIs.Read(r));
                break;
            case Msg.TownResult:
                Keep(TownResults, TownResult.Read(r));
                break;
            case Msg.JobAnswer:
                Keep(JobWords, JobAnswer.Read(r));
                break;
            case Msg.JobTables:
                // Job tables replace the last ones rather than queuing.
                TablesNow = JobTables.Read(r);
                TablesHeard++;
                break;
        }
    }

    /// <summary>
    /// Shared by every town queue: with 256 held, the next word drops the oldest.
    /// </summary>
    private static void Keep<T>(Queue<T> queue, T word)
    {
        queue.Enqueue(word);
        while (queue.Count > TownQueueMax) queue.Dequeue();
    }

    internal void ClearTowns()
    {
        HomeViews.Clear();
        TownStates.Clear();
        BoardWords.Clear();
        PodiumWords.Clear();
        TownResults.Clear();
        JobWords.Clear();
        TablesNow = new JobTables();
        TablesHeard = 0;
        // After a clear the next town or job request is numbered 1 again; the Asked() counter used
        // by home requests is untouched.
        _townSeq = _jobSeq = 0;
        HomeRequestsSent = TownRequestsSent = JobRequestsSent = TownWordsHeard = 0;
    }
}
