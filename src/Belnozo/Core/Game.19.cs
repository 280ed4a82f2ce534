using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    void TraceOnline(float dt, OnlineSession session)
    {
        if (!OnlineTrace) return;
        float flash = _player.DamageFlash;
        if (flash > _traceTint + 0.001f)
            Console.WriteLine($"Online trace: red flash, tint {flash:F2}, health {_player.Health:F1}/{_player.MaxHealth:F0}" +
                              $" (the server's {session.ServerHealth?.ToString("F1") ?? "-"}), scene {(InStoryPhase ? session.SceneName ?? "?" : "none")}, {_traceHurtCues} hurt cues told so far");
        _traceTint = flash;
        _traceIn -= dt;
        if (_traceIn > 0f) return;
        _traceIn = 2f;
        Vector3 feet = _player.Position;
        string others = string.Join(", ", _remotes.All.Take(6).Select(r =>
            r.Name + (r.Visible ? "" : " (hidden)") + $" {Vector3.Distance(r.State.Position, feet) / 2f:F0}m"));
        Console.WriteLine($"Online trace: at {feet:F1} (server {session.ServerFeet:F1}), ping {session.Latency} ms, {session.Snapshots} snapshots, " +
                          $"{_remotes.Count} others ({_remotes.All.Count(r => r.Visible)} drawn)" +
                          (others.Length > 0 ? ": " + others : ""));
        if (session.Corrections.Disagreements > 0) Console.WriteLine($"Online trace: corrections so far: {session.Corrections}.");
        var near = _entities.Mobs.Where(m => m.IsAlive).OrderBy(m => Vector3.DistanceSquared(m.Feet, feet)).ToList();
        string creatures = string.Join(", ", near.Take(4).Select(m =>
            $"{m.Kind.Name}{(m.IsPuppet ? "" : " (own)")} {Vector3.Distance(m.Feet, feet) / 2f:F0}m y {m.Feet.Y:F1}" +
            (_world.GetBlock((int)MathF.Floor(m.Position.X), (int)MathF.Floor(m.Position.Y), (int)MathF.Floor(m.Position.Z)) != 0 ? " INSIDE A BLOCK" : "")));
        Console.WriteLine($"Online trace: health {_player.Health:F0}, scene {(InStoryPhase ? session.SceneName ?? "?" : "none")}, " +
                          $"puppets only {_entities.PuppetsOnly}, {near.Count(m => m.IsPuppet)} server creatures, {near.Count(m => !m.IsPuppet)} own" +
                          (creatures.Length > 0 ? ": " + creatures : ""));
        var mine = _personalHomes;
        if (mine != null)
        {
            int laidCells = _homes.Deeds.Sum(d => mine.FurnitureOf(d.X, d.Z)?.Count ?? 0);
            Console.WriteLine($"Online trace [{DateTime.UtcNow:HH:mm:ss.fff}] homes: {_homes.Deeds.Count()} own, {mine.Houses} laid ({laidCells} furniture cells, " +
                              $"{mine.HeldCells} door cells held: {mine.SharedOpenCells} open in the shared world, {mine.OpenDoorCells} open in this player's own), " +
                              $"viewing {(_homes.Viewing is { } viewing ? viewing.Host + " (" + _homes.ViewedProps().Count() + " pieces)" : "-")}, prompt '{DesignPromptLine(_design, DesignInvitationLeft(session)) ?? "-"}', " +
                              $"{_remotes.Count} others ({_remotes.All.Count(r => r.Visible)} drawn)" +
                              (others.Length > 0 ? ": " + others : ""));
        }
    }

    /// <summary>Every half second while tracing online: each town guard within sixty metres that is after a
    /// target or on its way back to its post.</summary>
    void TraceGuards(float dt)
    {
        if (!OnlineTrace) return;
        _traceGuardsIn -= dt;
        if (_traceGuardsIn > 0f) return;
        _traceGuardsIn = 0.5f;
        Vector3 feet = _player.Position;
        float reach = WorldScale.ToVoxels(60f);
        foreach (var life in _villagerSpawner.Lives)
            foreach (var guard in life.Reports())
            {
                if (Vector3.Distance(guard.Guard.Feet, feet) > reach) continue;
                float from = MathF.Sqrt((guard.Guard.Feet.X - guard.Post.X) * (guard.Guard.Feet.X - guard.Post.X)
                                      + (guard.Guard.Feet.Z - guard.Post.Z) * (guard.Guard.Feet.Z - guard.Post.Z)) / 2f;
                if (guard.Target == null && from < 0.25f) continue;
                string blow = guard.Target == null
                    ? "going back"
                    : $"after a {guard.Target.Kind.Name} {guard.Target.Health:F0}/{guard.Target.MaxHealth:F0}{(guard.Target.IsPuppet ? " (the server's)" : "")} {Vector3.Distance(guard.Guard.Feet, guard.Target.Position) / 2f:F1} m off, blow {guard.Swing:F2}, {guard.Blows} begun";
                Console.WriteLine($"Online trace [{DateTime.UtcNow:HH:mm:ss.fff}] guard {guard.Guard.Name} of {life.Site}: {from:F1} m from the post, {blow}");
            }
    }

    /// <summary>At the main menu, signs in once from BW_ONLINE_AUTOJOIN and joins as soon as the answer is in.
    /// The variable is name:password (a login, or a sign-up when the login fails), name@secret for a key
    /// given as it is, or just a name.</summary>
    void TickOnlineAutoJoin()
    {
        // The auto-join task is polled each frame; a finished task is dropped first so a failed or
        // null sign-in never retries, and only a successful result joins.
        if (_autoJoin is { IsCompleted: true } done)
        {
            _autoJoin = null;
            if (done.IsCompletedSuccessfully && done.Result is { } signIn) BeginOnline(signIn);
            return;
        }
        // The variable is read only once per run, and only on the main menu with no session and
        // nothing else on screen; the latch is set before parsing so a bad value is reported once.
        if (_autoJoinTried || _online != null || _screen != Screen.MainMenu || Splashing || NotingMaker) return;
        var wanted = Environment.GetEnvironmentVariable("BW_ONLINE_AUTOJOIN");
        if (string.IsNullOrEmpty(wanted)) return;
        _autoJoinTried = true;
        // The colon is tested before the at sign, so "a@b:c" is a login as "a@b" with password
        // "c", and a password may itself hold an at sign.
        int colon = wanted.IndexOf(':'), at = wanted.IndexOf('@');
        // A colon at index 0 means an empty name, which falls through to the later branches
        // instead of logging in.
        if (colon > 0)
        {
            string name = wanted[..colon], password = wanted[(colon + 1)..];
            _autoJoin = Task.Run(async () =>
            {
                var accounts = new OnlineAccounts();
                var sign = await accounts.LoginAsync(name, password);
                // Any failed login, not only an unknown name, is followed by a sign-up with the
                // same name and password.
                if (!sign.Ok) sign = await accounts.RegisterAsync(name, password);
                Console.WriteLine(sign.Ok ? "Online: signed in as " + sign.Name + "." : "Online: the automatic sign-in failed - " + sign.Error + ".");
                // A failed sign-in yields null, which the poll above treats as nothing to join.
                return sign.Ok ? new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, sign.Token!, sign.Name!) : null;
            });
        }
        else if (at > 0 && at < wanted.Length - 1)
        {
            // A key given with the name: used as it stands.
            var accounts = new OnlineAccounts();
            Console.WriteLine("Online: signing in as " + wanted[..at] + " with the key given.");
            _autoJoin = Task.FromResult<OnlineSignIn?>(new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, wanted[(at + 1)..], wanted[..at]));
        }
        else if (wanted.Trim().Length > 0 && NetProtocol.NameProblem(wanted.Trim()) == null)
        {
            // Just a name: the key kept for it on this machine, or a new identity made for it and kept.
            string name = wanted.Trim();
            // Runs off the main thread because it reads and writes the key file and waits on the
            // server.
            _autoJoin = Task.Run(() => AutoJoinWithoutPassword(name, new OnlineAccounts(), Path.Combine(Paths.Saves, "online", "autojoin.json")));
        }
        else Console.WriteLine("Online: BW_ONLINE_AUTOJOIN wants name:password, name@secret, or just a name (3 to 16 letters, numbers, - and _).");
    }

    /// <summary>Signs in with a name alone: with the key kept for it in the file, unless the server turns
    /// that key away; otherwise a new identity is made for the name and its key kept in the file.</summary>
    internal static async Task<OnlineSignIn?> AutoJoinWithoutPassword(string name, OnlineAccounts accounts, string file)
    {
        // Keys are kept per host and per name, both lower-cased, so "Ann" and "ann" on the same
        // server share one stored key.
        string key = accounts.Host.ToLowerInvariant() + "/" + name.ToLowerInvariant();
        Dictionary<string, string> kept = new();
        // A missing, unreadable or malformed file leaves an empty map, so the first run simply
        // makes a new identity.
        try { kept = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new(); }
        catch (Exception) { }
        if (kept.TryGetValue(key, out string? known) && known.Length > 0)
        {
            var again = await accounts.SignInAsync(known);
            // Only a 401 counts as the key being turned away; any other status, including a
            // network failure, still signs in with the kept key.
            if (again.Status != 401) { Console.WriteLine("Online: signed in as " + name + " with the key kept for it."); return new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, known, name); }
        }
        // Reached on no kept key or a rejected one; a rejected key is overwritten below by the new
        // identity's secret.
        var made = await accounts.RegisterIdentityAsync(name);
        if (!made.Ok) { Console.WriteLine("Online: the automatic sign-up failed - " + made.Error + "."); return null; }
        // Failing to save the key does not stop the sign-in; the next run would make yet another
        // identity for the name.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            kept[key] = made.Secret!;
            File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(kept));
        }
        catch (Exception) { }
        Console.WriteLine("Online: made " + made.Name + " (no password) and signed in.");
        // The name the server gave back is used, which may differ from the one asked for.
        return new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, made.Secret!, made.Name!);
    }

    void RecordOnlineInput(float dt, Vector3 wish, bool jump, bool sprint, bool descend, float? faceYaw,
                           CombatHands hands, AimState aimed)
    {
        var session = _online;
        if (session == null) return;
        var flags = InputFlags.None;
        if (jump) flags |= InputFlags.Jump;
        if (sprint) flags |= InputFlags.Sprint;
        if (descend) flags |= InputFlags.Descend;
        if (faceYaw.HasValue) flags |= InputFlags.Face;
        var (swing, combatKeys, secondary) = TakeOnlineCombat(hands, aimed);
        // A missing face yaw is sent as 0, with the Face flag left clear so the zero is not read
        // as a heading.
        session.RecordInput(dt, wish, flags | swing | RideFlags(), faceYaw ?? 0f, _camera.Pitch, _player.Position, combatKeys, secondary);
    }

    /// <summary>Whether an online world is in play: started, showing, past the intro, and the session
    /// joined.</summary>
    bool OnlineInPlay => _onlineStarted && WorldInPlay && _intro == null
                         && _online is { Now: OnlineSession.Phase.Joined };

    /// <summary>This player's own record for the server, in the save's shape: quests, what was learned and
    /// explored, the map marker, the beds, the wreck's chest and a waiting ambush.</summary>
    SaveData CapturePersonalRecord()
    {
        var save = new SaveData();
        _quests.CaptureTo(save.Quests);
        save.Learned = _tutorials.Save();
        _explored.CaptureTo(save.Explored);
        CaptureMapMarker(save);
        save.BedsExplained = _bedsExplained;
        save.WreckChest = _wreckChest?.Save();
        save.Ambush = _savedAmbush;
        return save;
    }

    /// <summary>Sends this player's record to the server now, while an online world is in play; a record that
    /// cannot be taken is only logged.</summary>
    void SendOnlinePersonal()
    {
        // Sent only while joined and in play, so nothing goes out during the intro or before the
        // world shows.
        if (!OnlineInPlay || _online is not { } session) return;
        try { session.SendPersonal(CapturePersonalRecord()); }
        catch (Exception ex) { Console.Error.WriteLine("Online: the personal record could not be taken: " + ex.Message); }
    }

    /// <summary>Leaves the session, taking this player's record along while an online world is in play.</summary>
    void LeaveOnline() => LeaveOnline(OnlineInPlay ? TakeThePersonalRecord() : null);

    /// <summary>This player's record, or null when it cannot be taken.</summary>
    SaveData? TakeThePersonalRecord()
    {
        // A failure to capture must not block leaving, so it is logged and the leave proceeds
        // without a record.
        try { return CapturePersonalRecord(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Online: the personal record could not be taken: " + ex.Message);
            return null;
        }
    }

    /// <summary>Sends the leaving word with the record given and lets the session go.</summary>
    void LeaveOnline(SaveData? record)
    {
        var session = _online;
        if (session == null) return;
        session.Leave(record);
        // Cleared after Leave so the leaving word goes through the live session.
        _online = null;
    }

    /// <summary>Draws the online overlay while a session is on, unless the main menu's online page is
    /// showing.</summary>
    void DrawOnlineOverlay(int width, int height)
    {
        var session = _online;
        if (session == null || (_mainMenu?.Online.Showing ?? false)) return;
        OnlineOverlay.Draw(_widgets, width, height,
                            OnlineOverlay.ModeOf(session.Now, _onlineStarted),
                            session.SignIn.Host, session.SignIn.Name, session.Failure, _onlineNote,
                            ForgetOnline, () => _window.Close());
    }

    /// <summary>Drops the session and forgets everything of it, unless an online world has already
    /// started.</summary>
    void ForgetOnline()
    {
        // Once an online world has started the session is kept; only a session still joining or
        // failed can be dropped here.
        if (_onlineStarted) return;
        _online?.Dispose();
        _online = null;
        ForgetTheOnlineSession();
    }

    /// <summary>Forgets everything this machine held for one online session, so the next one starts the way
    /// the first one did.</summary>
    void ForgetTheOnlineSession()
    {
        // Each line returns one piece of online state to its default, so a second session starts
        // like the first.
        _pause.Online = false;
        _map.HidesGamemaker = false;
        OnlineShopOff();
        _story?.Begin();
        _hostedParty?.Reset();
        _handOver.Release();
        _partyWalls = null;
        _wallsWord.Forget();
        WearTheWalls();
        _player?.SetQuestClamp(null, 1f);
        _balancedCap = 0f; _balancedScale = 1f;
        _onlineNote = "";
        _onlineDayLength = null;
        VillageTiers.Clear();
        ForgetTheOnlineMayors();
        _onlineStarted = false;
        _onlineLanding = null;
        // The personal-record countdown starts again from 30 seconds.
        _onlinePersonalIn = 30f;
        ForgetTheSessionsLatches();
    }

    /// <summary>The places the session holds for this account, or none without a session.</summary>
    IReadOnlyCollection<(int X, int Z)> OnlineClearedPlaces() => _online?.Places.Held ?? [];

    /// <summary>Hands an item from the bag to a settler: sent to the server, which decides whether it is taken.
    /// False outside an online world in play, or when the item is not in the bag.</summary>
    bool OnlineGiveToSettler(Mob settler, ItemDefinition item)
    {
        if (_online is not { } session || !OnlineInPlay) return false;
        int slot = _player.Inventory.IndexOf(item);
        // Only the first 24 inventory slots can be given from; an item found only beyond them is
        // refused here.
        if (slot is < 0 or >= 24) return false;
        return session.SendGiveSettler(settler.NetId, slot, item.Id);
    }

    /// <summary>Asks for something a settler wears back into the bag; a full bag stops the request here.</summary>
    bool OnlineTakeFromSettler(Mob settler, EquipSlot slot)
    {
        if (_online is not { } session || !OnlineInPlay) return false;
        // Checked here so a full bag never costs a round trip; the server still answers BagFull
        // when it is the one to find the bag full.
        if (_player.Inventory.IsFull) { Told("INVENTORY FULL"); return false; }
        return session.SendTakeBackSettler(settler.NetId, slot);
    }

    /// <summary>Tells the player how a give to a settler or a take-back went.</summary>
    /// <param name="result">The server's answer.</param>
    void ShowSettlerResult(SettlerResult result)
    {
        switch (result.Outcome)
        {
            case SettlerOutcome.Done:
                // A take-back that succeeds plays no sound here; only a give plays the pickup
                // sound.
                if (!result.TakeBack) Sfx.Play("pickup", 0.6f, 1f);
                break;
            case SettlerOutcome.NoSuchSettler: Told("THEY ARE NOT HERE ANY MORE"); break;
            case SettlerOutcome.TooFar: Told("MOVE CLOSER"); break;
            case SettlerOutcome.Stale: Told("THAT IS NOT IN YOUR BAG ANY MORE"); break;
            case SettlerOutcome.CannotUse: Told("THEY CANNOT USE THAT"); break;
            case SettlerOutcome.BagFull: Told("INVENTORY FULL"); break;
            case SettlerOutcome.NothingWorn: Told("THEY WEAR NOTHING THERE"); break;
            case SettlerOutcome.NotBetter: Told("THEY WEAR SOMETHING AS GOOD, GIVEN BY SOMEONE ELSE"); break;
            case SettlerOutcome.NotYours: Told("ONLY WHOEVER GAVE THAT CAN TAKE IT BACK"); break;
            case SettlerOutcome.NotNow: Told("NOT NOW"); break;
            // TooFast is left silent, so rapid repeats produce no notice.
            case SettlerOutcome.TooFast:
            default: break;
        }
    }

    /// <summary>Keeps the storage bank in step with the session: a new session's dials and no waiting orders,
    /// the session's vault and chests, orders unanswered for too long refused, and the answers that came in
    /// heard while the world is in play.</summary>
    void TickOnlineStorage(OnlineSession session)
    {
        // Compared by reference: any new session object, even for the same server, resets the
        // waiting orders and dials.
        if (!ReferenceEquals(_storageSession, session))
        {
            // A new session: nothing that went with the one before it.
            _storageSession = session;
            // Orders from the old session are dropped without being answered, since their sequence
            // numbers belong to it.
            _storageWaiting.Clear();
            _storagePerson = null;
            // The dials from the content files first, then the session's own on top.
            StorageDials.Load(Paths.ContentRoot);
            if (session.Storage.Dials is { } dials) StorageDials.Adopt(dials);
        }
        // When the session hands over a new vault the chests follow it and the cached ground spots
        // are cleared.
        if (!ReferenceEquals(_vault, session.Storage.Vault))
        {
            _vault = session.Storage.Vault;
            _chests = session.Storage.Chests;
            _chestGround.Clear();
        }
        var homes = _homes;
        // Home chests are turned off while the session's storage is in use.
        if (homes is { Chests: not null }) _homes.Chests = null;
        // An order the bank never answered is refused.
        for (int i = _storageWaiting.Count - 1; i >= 0; i--)
        {
            var (seq, sent, then) = _storageWaiting[i];
            // An order is refused once more than 20 seconds of session clock pass without an
            // answer; exactly 20 still waits.
            if (session.ClockNow - sent <= 20.0) continue;
            _storageWaiting.RemoveAt(i);
            then(new StResult { Seq = seq, Outcome = StOutcome.Refused, Line = "THE BANK DID NOT ANSWER" });
        }
        // Timeouts still run outside play, but answers stay queued until the world is in play.
        if (!WorldInPlay) return;   // answers wait until the world is in play
        while (session.StorageResults.TryDequeue(out var word)) HeardStorage(word);
    }

    /// <summary>An answer from the storage bank: the sounds that go with it, then the order that waited for it,
    /// or else its line on the storage screen or as a notice.</summary>
    void HeardStorage(StResult word)
    {
        if (word.Bought) Sfx.Play("coins", 1f, 1f);
        if (word.Outcome == StOutcome.Done && word.Kind is StAskKind.Deposit or StAskKind.ChestDeposit or StAskKind.Withdraw
                                                         or StAskKind.ChestWithdraw or StAskKind.Collect)
            Sfx.Play("pickup", 0.5f, 1f);
        // Sequence 0 is never a waiting order, so such an answer always goes to the screen or a
        // notice.
        int waiting = word.Seq == 0 ? -1 : _storageWaiting.FindIndex(w => w.Seq == word.Seq);
        if (waiting >= 0)
        {
            var then = _storageWaiting[waiting].Then;
            _storageWaiting.RemoveAt(waiting);
            // An answer with a waiting order goes only to that order and never shows its line
            // here, even after the sounds.
            then(word);
            return;
        }
        // An empty line with nothing waiting shows nothing.
        if (word.Line.Length == 0) return;
        if (_screen == Screen.Storage) _storageScreen.Say(word.Line);
        else Told(word.Line);
    }

    /// <summary>Every storage chest the session knows of, with where it stands; none without a session.</summary>
    System.Collections.Generic.IEnumerable<(string Id, System.Numerics.Vector3 At)> OnlineChestSpots()
    {
        if (_online is not { } session) yield break;
        foreach (var info in session.Storage.Roster.Values) yield return (info.Id, info.At);
    }

    /// <summary>Asks the session's storage bank something, and names where the answer goes.</summary>
    /// <param name="ask">What is asked, without its order.</param>
    /// <param name="then">What to do with the answer - null lets it go to the storage screen or a notice.</param>
    /// <returns>Whether the order was sent - false without a session.</returns>
    bool OnlineStorageAsk(StAsk ask, Action<StResult>? then)
    {
        if (_online is not { } session) return false;
        uint seq = session.SendStorage(ask);
        // A zero sequence means the order was not sent, so nothing is queued to wait for it.
        if (seq == 0u) return false;
        // Orders without a callback are not tracked, so their answers show on the screen and are
        // never timed out.
        if (then != null) _storageWaiting.Add((seq, session.ClockNow, then));
        return true;
    }

    /// <summary>Shows a storage answer's line on the storage screen when it is open, otherwise as a
    /// notice.</summary>
    void SayOnTheWindow(StResult word)
    {
        if (word.Line.Length > 0 && _screen == Screen.Storage) _storageScreen.Say(word.Line);
        else if (word.Line.Length > 0) Told(word.Line);
    }

    /// <summary>The player's side of the shared storyline, made on first use.</summary>
    internal StoryClient Story => _story ??= new StoryClient(_quests, () => Online, () => OnlineInPlay,
                                                             () => _online, () => _player.Position);

    /// <summary>Whether the session is in a story scene.</summary>
    bool InStoryPhase => _online is { InScene: true };

    void HookOnlineStory() => Story.Begin();

    /// <summary>What the story needs to know of this machine's world right now.</summary>
    StoryFacts StoryFactsNow()
    {
        var facts = default(StoryFacts);
        facts.Away = _dungeons.Inside != null;
        facts.WorldBoss = _worldBoss is { Ally: false };
        facts.Payback = _payback?.Stage;
        facts.RaidHolds = RaidHolds;
        facts.Incident = _incident?.Stage;
        facts.Vigil = _incident?.Vigil != null;
        facts.Journey = _journey?.Stage;
        facts.Aftermath = AftermathHolds;
        facts.Supper = _supper?.Stage;
        facts.Wren = _wren?.Stage;
        facts.Meal = _meal?.Stage;
        facts.Shield = _shield?.Stage;
        facts.Skeleton = _skeleton?.Stage;
        facts.Pack = _pack?.Stage;
        facts.ChestUnlooted = _wreckChest is { Looted: false } || _chestToss != null;
        facts.Cutscene = _cutscene != null;
        facts.FreeStretch = StoryFacts.IsFree(_quests.Objective?.Id);
        return facts;
    }

    /// <summary>Hears the story's answers, keeps the quests in step with the server's and moves the story's
    /// scenes on, entering and leaving them.</summary>
    void TickOnlineStory(OnlineSession session, float dt)
    {
        while (session.StoryAnswers.TryDequeue(out var answer)) HearStoryAnswer(session, answer);
        TickOnlineAbandon(session);
        // The hold lifts only once the server's quests follow from the reports sent, and then the
        // story is resynced from them.
        if (_abandonHold && session.ServerQuests is { } held && Story.Follows(held, session.QuestReportsSent))
        {
            _abandonHold = false;
            ResyncStory(held, true);
        }
        TickOnlineWorldBoss(session, dt);
        // A divergence from the server's quests, found over time, forces a resync to the server's
        // version.
        if (Story.Diverged(session.ServerQuests, session.QuestReportsSent, dt) is { } diverged) ResyncStory(diverged, false);
        while (session.QuestPays.TryDequeue(out var paid)) _questCards.AddRewards(paid.Lines);
        TickFightXp();
        var facts = StoryFactsNow();
        // While the abandon hold is on no scene is asked for, which keeps the tracker out of
        // scenes until the resync.
        switch (Story.Tick(_abandonHold ? null : facts.Scene(), _player.Facing, dt, facts.FreeStretch))
        {
            case StoryPhaseTracker.Edge.Enter:
                // Puppets from the shared world are cleared on entering a scene, which is this
                // player's own phase.
                _entities.ClearPuppets();
                BeginSceneEdits();
                PartySceneEdge();
                Console.WriteLine("Story: scene '" + Story.Phase.Scene + "' begins - a phase of this player's own.");
                break;
            case StoryPhaseTracker.Edge.Switch:
                Console.WriteLine("Story: the scene goes on as '" + Story.Phase.Scene + "'.");
                break;
            case StoryPhaseTracker.Edge.Leave:
                // Edits still in flight are released on leaving, so none from the scene carry into
                // the shared world.
                session.Edits.ReleaseInFlight();
                LeaveStorySceneLocal();
                PartySceneEdge();
                Console.WriteLine("Story: the scene is over - back in the shared world where the captain stands.");
                break;
        }
    }
}
