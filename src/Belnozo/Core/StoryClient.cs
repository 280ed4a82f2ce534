using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Online;
namespace Belnozo.Core;

/// <summary>
/// Carries what happens here onto the shared world, and brings back what has
/// happened since to what happens here.
///
/// Quests are reported as they are taken, stepped, given and finished, and held
/// in an outbox while out of play. Story scenes are entered, switched and left on
/// the server as the phase tracker sees them.
///
/// Going the other way it keeps the two from disagreeing for a session: a client that
/// missed a report kept believing of a quest what the server no longer did, and
/// both went on until the next connection. It checks, once in a while, while the
/// quests are still, and adopts the server's answer.
/// </summary>
public sealed class StoryClient
{
    public StoryPhaseTracker Phase { get; } = new StoryPhaseTracker();

    // What is said of where a person is while in one, under the five seconds a
    // retained report keeps, so the place is never read as the one entered.
    public const float PosSeconds = 4f;

    readonly List<QuestReport> _outbox = new List<QuestReport>();
    readonly QuestKeeper _quests;
    readonly Func<bool> _online;
    readonly Func<bool> _inPlay;
    readonly Func<OnlineSession> _session;
    readonly Func<Vector3> _feet;
    bool _attached, _held;
    ushort _posSeq;
    float _posIn = PosSeconds;

    public IReadOnlyList<QuestReport> Waiting => _outbox;

    /// <summary>A scene answers to the quest in hand: it is not that when the hand is
    /// empty and its quest is still waiting to be taken (then the scene holds until taking
    /// it opens it), nor when the scene belongs to a quest finished already, so that
    /// standing next to a spot without the quest goes back to saying nothing, as speech
    /// does.</summary>
    internal static bool SceneWaitsForItsQuest(QuestKeeper quests, string sceneId)
    {
        StoryScene found = StoryScenes.Find(sceneId);
        // Scenes open to any quest or entered by ticket never wait; an unknown scene id does not
        // either.
        if (found == null || found.AnyQuest || found.ByTicket) return false;
        if (quests.Active != null) return false;
        foreach (string id in found.Quests)
        {
            if (quests.Finished(id)) return false;
        }
        return true;
    }

    /// <summary>
    /// Held from the scene that is taken for as long as the phase stays on that
    /// scene's sequence.
    /// </summary>
    bool _taken;
    ushort _takenSeq;
    /// <summary>
    /// Held only while the tracker's sequence still equals the one taken; any edge or Renew moves
    /// the sequence on and releases it.
    /// </summary>
    public bool SceneHeld => _taken && Phase.Scene != null && _takenSeq == Phase.Seq;
    public void SceneTaken(ushort seq) { _taken = true; _takenSeq = seq; }

    /// <summary>How many times the scene has been asked again after it was refused.</summary>
    public int SceneAsksRepeated { get; private set; }

    // What is said back, after a wait.
    //
    // A scene the server refused is asked again a moment later. After a few tries the
    // scene is let go, and any edge of the phase cancels the wait.
    //
    float _retryIn = -1f;
    int _retries;
    bool _sceneUnsent;
    /// <summary>What was refused to this scene is said to it again, a moment later, and a few
    /// times. Each time is judged and refused afresh, so nothing repeats that did
    /// not happen.</summary>
    public const float SceneRetrySeconds = 3f;
    public const int SceneRetries = 3;
    public void SceneRefused(ushort seq)
    {
        // A refusal for a sequence other than the current one is stale and ignored; at most
        // SceneRetries retries are armed before the next edge.
        if (Phase.Scene == null || seq != Phase.Seq || _retries >= SceneRetries) return;
        _retries++;
        _retryIn = SceneRetrySeconds;
    }

    public int Resyncs { get; private set; }

    // Told of a quest taken while online, with where the person stood.
    public Action<Quest, Vector3> GroupQuestOffer { get; set; }

    public StoryClient(QuestKeeper quests, Func<bool> online, Func<bool> inPlay, Func<OnlineSession> session, Func<Vector3> feet)
    { _quests = quests; _online = online; _inPlay = inPlay; _session = session; _feet = feet; }

    public void Begin()
    {
        Phase.Reset();
        _outbox.Clear();
        _held = false; _posIn = PosSeconds;
        // The resync timer starts full so the first divergence need not wait out a gap.
        _unjudgedFor = 0f; _sinceResync = ResyncGapSeconds; _judgedOffset = 0; Resyncs = 0;
        _retryIn = -1f; _retries = 0; SceneAsksRepeated = 0; _sceneUnsent = false; _taken = false;
        // Handlers are subscribed once; later Begins only reset state, so events are never
        // reported twice.
        if (_attached) return;
        _attached = true;

        _quests.Started += quest =>
        {
            if (!_online()) return;
            // Whether the item is held follows the keeper's waiting flag at each start or step, so
            // a later give is reported only if something was held.
            _held = _quests.Waiting;
            GroupQuestOffer?.Invoke(quest, _feet());
            Report(new QuestReport { Kind = StoryKind.Start, Quest = quest.Id, Held = _quests.Waiting });
        };
        _quests.ObjectiveDone += (quest, done) =>
        {
            if (!_online()) return;
            int index = 0;
            // The last matching objective by reference wins; if none matches, index stays 0.
            for (int i = 0; i < quest.Objectives.Count; i++)
                if (ReferenceEquals(quest.Objectives[i], done)) index = i;
            _held = _quests.Waiting;
            Report(new QuestReport { Kind = StoryKind.Step, Quest = quest.Id, Objective = done.Id, Index = (byte)index,
                                     Held = _quests.Waiting });
        };
        _quests.ObjectiveGiven += (quest, given) =>
        {
            // A give with nothing held is not reported, and one held item yields a single give
            // report.
            if (!_online() || !_held) return;
            // What was kept is given now, in the place the giving happens, so what is
            // delivered here is the item that is here.
            _held = false;
            Report(new QuestReport { Kind = StoryKind.Give, Quest = quest.Id, Objective = given.Id });
        };
        _quests.Ended += quest =>
        {
            // Finishing is sent at once when in play; otherwise it waits with the rest.
            if (!_online()) return;
            Report(new QuestReport { Kind = StoryKind.Finish, Quest = quest.Id });
        };
    }

    /// <summary>The server restored quests to this copy; what is held follows.</summary>
    public void Restored() => _held = _quests.Waiting;

    void Report(QuestReport r)
    {
        r.Feet = _feet();
        // Nothing is reported again ahead of what has not been sent yet.
        if (_inPlay() && _outbox.Count == 0)
        {
            OnlineSession s = _session();
            if (s != null) { s.SendQuestReport(r); return; }
        }
        _outbox.Add(r);
    }

    public StoryPhaseTracker.Edge Tick(string sceneNow, float facing, float dt, bool freeStretch = false)
    {
        // Nothing is said while out of play or without a session.
        if (!_inPlay()) return StoryPhaseTracker.Edge.None;
        OnlineSession s = _session();
        if (s == null) return StoryPhaseTracker.Edge.None;
        Vector3 feet = _feet();

        // Reports that waited for a live connection go out first, from where the
        // person stands now.
        if (_outbox.Count > 0)
        {
            // Each queued report is stamped with the current position before sending, overwriting
            // the one taken when it was queued.
            foreach (QuestReport r in _outbox) s.SendQuestReport(r with { Feet = feet });
            _outbox.Clear();
        }

        StoryPhaseTracker.Edge edge = Phase.Update(sceneNow, dt, freeStretch: freeStretch);
        // Any phase edge drops a pending retry and resets the count, so a refusal for an earlier
        // scene is never retried against a new one.
        if (edge != StoryPhaseTracker.Edge.None) { _retryIn = -1f; _retries = 0; }
        switch (edge)
        {
            case StoryPhaseTracker.Edge.Enter:
                // A scene whose quest is not yet in hand is entered unsynced.
                _sceneUnsent = SceneWaitsForItsQuest(_quests, Phase.Scene);
                s.BeginScene(Phase.Seq, Phase.Scene, feet, send: !_sceneUnsent);
                _posIn = PosSeconds;
                break;
            case StoryPhaseTracker.Edge.Switch:
                _sceneUnsent = SceneWaitsForItsQuest(_quests, Phase.Scene);
                s.ChangeScene(Phase.Seq, Phase.Scene, feet, send: !_sceneUnsent);
                break;
            case StoryPhaseTracker.Edge.Leave:
                _sceneUnsent = false; // leaving answers it, and what it expected never came
                s.EndScene(Phase.Seq, feet, facing);
                break;
        }
        // A scene entered unsynced is re-entered as synced once its quest is taken, but only while
        // the session is still in the scene.
        if (_sceneUnsent && Phase.Scene is string waiting && s.InScene
            && !SceneWaitsForItsQuest(_quests, waiting))
        {
            // The quest has come to hand after all: the scene is entered properly now.
            _sceneUnsent = false;
            // Renew gives a fresh sequence, so the synced resend is not mistaken for the earlier
            // unsynced entry.
            s.ChangeScene(Phase.Renew(), waiting, feet, send: true);
            _posIn = PosSeconds;
        }
        // The timer stays negative when nothing is pending; it is decremented only while armed and
        // fires once on crossing zero.
        if (_retryIn >= 0f && (_retryIn -= dt) < 0f
            && Phase.Scene is string again && s.InScene)
        {
            SceneAsksRepeated++;
            s.ChangeScene(Phase.Renew(), again, feet, send: true);
        }

        // Where a person is while in one, said now and then so it survives the five
        // seconds a retained report keeps.
        if (Phase.Scene != null && s.InScene && !_sceneUnsent)
        {
            _posIn -= dt;
            if (_posIn <= 0f) { _posIn = PosSeconds; s.SendScenePos(++_posSeq, feet); }
        }
        return edge;
    }

    // Settlement, said by whoever holds the story.
    //
    // The server keeps the standing, and counts the reports it has judged. A report
    // the server accepted but whose judgment was lost leaves the two counts apart, and
    // the copy may then believe of a quest what the server no longer does.
    //
    // So what the server's standing says is followed, and when the two are out of step
    // long enough to be a loss rather than a report still in flight, the server's answer
    // is adopted. Following by the server's own count of judgments is what keeps what
    // has not been judged in the outbox here.
    //
    // The check runs only with nothing in the outbox, at most once every GAP seconds,
    // and is capped.
    float _unjudgedFor = 0f, _sinceResync = ResyncGapSeconds;
    ushort _judgedOffset = 0;
    public const float StaleSeconds = 300f;
    public const float ResyncGapSeconds = 5f;
    public const int MaxResyncs = 20;

    public bool Follows(QuestState server, int reportsSent)
        => _outbox.Count == 0 && (ushort)(server.Judged + _judgedOffset) == (ushort)reportsSent;

    public QuestState? Diverged(QuestState? server, int reportsSent, float dt)
    {
        // Time since the last adoption grows on every call, even when no answer is given or the
        // copy is out of play; a negative dt never winds it back.
        _sinceResync += Math.Max(0f, dt);
        if (server is not QuestState saidBy || !_online() || !_inPlay()) return null;

        // Caught up when the server has judged every report sent.
        bool caughtUp = (ushort)(saidBy.Judged + _judgedOffset) == (ushort)reportsSent;
        _unjudgedFor = caughtUp ? 0f : _unjudgedFor + Math.Max(0f, dt);

        // Checked after the stale timer is updated, so time spent with reports queued still counts
        // toward staleness.
        if (_outbox.Count > 0) return null;
        // A count still behind counts as a report in flight until it has stayed behind for
        // StaleSeconds; only then is it treated as lost.
        if (!caughtUp && _unjudgedFor < StaleSeconds) return null;
        if (Agrees(_quests, saidBy)) return null;
        // A divergence that is real still waits out the gap and the cap, so at most MaxResyncs
        // adoptions happen per Begin, each at least ResyncGapSeconds apart.
        if (_sinceResync < ResyncGapSeconds || Resyncs >= MaxResyncs) return null;

        // What the server says is kept is what the copy follows, the answer's own count
        // stands in for the copy's, and the ask is over.
        _judgedOffset = (ushort)(reportsSent - saidBy.Judged);
        _unjudgedFor = 0f; _sinceResync = 0f;
        Resyncs++;
        return saidBy;
    }

    public static bool Agrees(QuestKeeper keeper, QuestState server)
    {
        // The server's active quest is the last one marked unfinished.
        QuestStateEntry? serverActive = null;
        foreach (QuestStateEntry e in server.Quests)
            if (e.Step >= 0) serverActive = e;

        if (keeper.Active?.Id != serverActive?.Id) return false;
        // The step is compared only when both sides name the same active quest.
        if (serverActive is QuestStateEntry a && keeper.Step != a.Step) return false;

        // Finished-ness, over the authored catalogue; an entry this build no longer
        // carries is of no account either way.
        foreach (Quest q in Quests.All)
            if (keeper.Finished(q.Id) != OverIn(server, q.Id)) return false;
        foreach (Quest q in Quests.Side)
            if (keeper.Finished(q.Id) != OverIn(server, q.Id)) return false;
        return true;
    }

    static bool OverIn(QuestState server, string id)
    {
        foreach (QuestStateEntry e in server.Quests)
            if (e.Id == id && e.Step < 0) return true;
        return false;
    }

    /// <summary>The copy's own ledger as the server holds it: every entry is kept as the
    /// server says, and takes the copy's progress when it is the unfinished quest the
    /// copy holds at the same step.</summary>
    public static List<SavedQuest> SavedOf(QuestState server, QuestKeeper current)
    {
        var bank = new List<SavedQuest>();
        foreach (QuestStateEntry e in server.Quests)
        {
            // Local progress is kept only for the server's unfinished entry that is the copy's
            // active quest at the same step; every other entry starts at zero.
            bool here = e.Step >= 0 && current.Active?.Id == e.Id;
            bank.Add(new SavedQuest { Id = e.Id, Step = e.Step,
                Waiting = e.Waiting, Paid = e.Paid, Progress = here && current.Step == e.Step ? current.Progress : 0 });
        }
        return bank;
    }
}
