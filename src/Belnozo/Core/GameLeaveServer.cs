using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Belnozo.World.Lod;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Silk.NET.Maths;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// What the pause handler is seeing this frame: whether the session is online, whether a
    /// scripted fight or scene is running, the player's part in a world boss fight, the party
    /// role, and whether the player is in a group or a dungeon.
    /// </summary>
    private PauseWorld PauseSituation()
    {
        // No boss fight means no role; otherwise the player is an ally or the captain.
        WorldBossRole role = _worldBoss is null ? WorldBossRole.None
            : _worldBoss.Ally ? WorldBossRole.Ally : WorldBossRole.Captain;
        // A scripted fight or scene counts only when the player has no part in a world boss fight.
        bool onStage = role == WorldBossRole.None && ScriptedFightOn;
        // On stage but not fighting is reported as a scene, so Fight and Scene are never both
        // true.
        bool fight = onStage && FightPoints.InAFight(_quests);
        return new PauseWorld
        {
            Online = Online,
            Fight = fight,
            Scene = onStage && !fight,
            Boss = role,
            Party = _online?.Party.State?.Role ?? default,
            InGroup = _online?.Group.Formed ?? false,
            InDungeon = _dungeons.Inside is not null || _copy is not null,
        };
    }

    /// <summary>
    /// Leaves the online server for the main menu: a running world boss fight ends, the personal
    /// record is taken, the title world starts building and the loading screen shows. The rest
    /// is driven by <see cref="TickDeparture"/>.
    /// </summary>
    private void LeaveServer()
    {
        // Repeated calls while already leaving, or while offline, do nothing.
        if (!Online || _departure != null)
        {
            return;
        }
        // A running world boss fight ends, neither won nor scored.
        if (_worldBoss != null)
        {
            EndWorldBossFight(won: false, serverEnded: false);
        }

        // The record is taken only while online play is running; otherwise LeaveOnline is later
        // given null.
        _leaveRecord = OnlineInPlay ? TakeThePersonalRecord() : null;

        // A title world already being built is reused, not started again.
        _titleWorld ??= TitleWorld.Start();
        _departure = new Departure();
        _screen = Screen.Loading;
        SetMouseCaptured(false);
        Console.WriteLine("Online: leaving the server for the main menu.");
    }

    /// <summary>
    /// Drives the leaving: once the connection is closed the online session is left and
    /// forgotten, once the title world is built it is stood up, once the vista has settled the
    /// main menu shows, and then the cover lifts.
    /// </summary>
    private void TickDeparture(Departure departure, float dt)
    {
        // Each stage moves on only once its condition holds; until then the departure stays where
        // it is.
        switch (departure.Now)
        {
            case Departure.Stage.Closing when departure.Closed:
                LeaveOnline(_leaveRecord);
                // The record is cleared once handed over, so it cannot be given to a later
                // leaving.
                _leaveRecord = null;
                ForgetTheOnlineSession();
                departure.Reach(Departure.Stage.Building);
                break;
            case Departure.Stage.Building
                when _titleWorld is { IsCompleted: true } task:
                if (task.IsFaulted)
                {
                    // A title that failed to build ends the game here rather than showing a
                    // half-built title.
                    Console.WriteLine("The main menu could not be built: "
                        + task.Exception?.GetBaseException().Message);
                    // The departure is dropped before closing, so nothing drives it again.
                    _departure = null;
                    _window.Close();
                    return;
                }
                StandTheTitleUp();
                departure.Reach(Departure.Stage.Settling);
                break;
            case Departure.Stage.Settling when _vistaSettled:
                _screen = Screen.MainMenu;
                SetMouseCaptured(false);
                departure.Reach(Departure.Stage.Lifting);
                break;
        }
        // The departure ticks every frame, whether or not a stage moved on.
        departure.Tick(dt);
        if (departure.Done)
        {
            _departure = null;
            Console.WriteLine("Online: back at the main menu.");
            // A fingerprint that was asked for is written on the return as well.
            string? name = GameFingerprint.Asked;
            // A fingerprint is written only when one was asked for, under its name with
            // ".return.txt" added.
            if (name != null)
            {
                GameFingerprint.Write(this, name + ".return.txt");
            }
        }
    }

    /// <summary>
    /// The swap itself, run once the title's world exists: what is open over the world is
    /// closed, the player is reset, the explored map, posts and tutorials are forgotten, a
    /// pending LOD field is retired, the time of day starts again and the vista starts.
    /// </summary>
    private void StandTheTitleUp()
    {
        CloseEverythingOverTheWorld();
        ResetTheCaptain();
        _explored.Clear();
        _posts.RestoreFrom(null);
        _tutorials.Load(null);
        _slot.Begin();
        // A LOD field that is still pending is disposed off this thread.
        Belnozo.World.Lod.LodField? pending = _lodField;
        // The field is detached before its disposal starts, so this thread no longer reaches it
        // while another thread disposes it.
        _lodField = null;
        if (pending != null)
        {
            Task.Run(pending.Dispose);
        }
        // The time of day starts again from the tuning's start time.
        _day.SetTime(GraphicsTuning.Current.StartTimeOfDay);
        _titleClockBefore = null;
        StartVista();
        ResetOnlineDungeons();
        _player.DrawWeapon();
        _mainMenu.Online.Close();
        _mainMenu.Refresh();
        _splash = 0f;
        _note = 0f;
    }

    /// <summary>Closes every panel and pending action open over the world.</summary>
    private void CloseEverythingOverTheWorld()
    {
        _report?.Close();
        _amount?.Close();
        _salvage?.Close();
        // Chat is closed only when open.
        if (_chat.IsOpen)
        {
            _chat.Close();
        }
        _pendingMove = null;
        _scrapMove = null;
        // A pending bench job is left through LeaveBench before the bench session is closed.
        if (_jobReturn.HasValue)
        {
            LeaveBench();
        }
        BenchSession.Close();
        _pause.Reset();
    }

    /// <summary>
    /// Puts the player back to a new captain: out of any vehicle, cleared, with the storage
    /// dials loaded again and a fresh save restored onto the player.
    /// </summary>
    private void ResetTheCaptain()
    {
        _vehicles.Eject(_player, false);
        _player.ClearForLoad();
        StorageDials.Load(Paths.ContentRoot);
        // A save captured from a new Player is restored onto the player, giving the starting
        // values of a new captain.
        SaveSystem.Restore(SaveSystem.Capture(new Player(), 0f, 0f, 0, 1f, "NEW",
            Array.Empty<(ItemDefinition, Vector3)>(), null, TitleDetailChunks), _player);
        // The respawn uses the position just restored.
        _player.Respawn(_player.Position);
        _player.FlyMode = false;
        _player.SetQuestClamp(null, 1f);
    }

    /// <summary>
    /// Forgets what the online session left in the game's own state: chat, invitations, party
    /// and group, dungeon copies, rides, quest abandoning, offers, fishing and the HUD's quest
    /// marks. This forgets session state, not the personal save on disk.
    /// </summary>
    private void ForgetTheSessionsLatches()
    {
        _chat.Reset();
        _chatSession = null;
        _chatHinted = false;
        _inviteTold = default;
        _groupWasFormed = false;
        // Negative infinity stands for "never", so a check of the time passed since it is always
        // met at once.
        _socialAskedAt = double.NegativeInfinity;
        _partyQuest = null;
        _partyAgain = null;
        _partyAskedAt = 0;
        _groupStartCleared = null;
        _questInviteTold = null;
        _partyLastAt = double.NegativeInfinity;
        _partyBuilt = null;
        _partyBuiltSite = default;
        _partyWallsLookedAt = double.NegativeInfinity;
        _copy = null;
        _copyId = 0;
        _copyName = "";
        _copyInside = false;
        _copyHeads = 0;
        _plateOn = false;
        _plateAlpha = 0f;
        _plateSince = 0;
        _plateLeaving = false;
        _plateGroundAt = double.NegativeInfinity;
        _dungeonLids.Clear();
        _dungeonPressedAt = double.NegativeInfinity;
        _dungeonPromptTold = 0;
        _rideAhead = _rideAstern = _rideFreeLook = false;
        _vehicleAskedAt = double.NegativeInfinity;
        _correctionPlacer = null;
        _rescueWait = 0f;
        _abandonToGiver = false;
        _abandonWait = 0f;
        _abandonedQuest = null;
        _abandonAsked = null;
        _abandonAskedAt = _abandonHeardAt = 0;
        _abandonHold = false;
        _sceneEdits = null;
        _sceneCamps = null;
        _boardAsked = null;
        _personAsked = null;
        _flightAsked = null;
        _jobAsked = null;
        _boardPerson = new MerchantRef();
        _personOffers.Clear();
        _jobOnline = false;
        _salvageSeq = 0;
        _lessonSeq = 0;
        _sleepPending.Clear();
        _spendPending.Clear();
        _combatAim = null;
        _onlineKeys = CombatKeys.None;
        _skillsSentF = _skillsSentQ = "";
        _fishAsk = FishAsk.None;
        _fishCast = 0;
        _fishAskedFor = 0f;
        _fishRefusal = null;
        // An index of -1 means nothing has been told.
        _fishToldIndex = -1;
        _fishTold = null;
        _fishShadows = 0;
        _fishTimingIndex = -1;
        _fishTiming = null;
        _fishLineOpen = false;
        _fishAwaitingCatch = false;
        _fishLandSent = false;
        _fishLandWait = 0f;
        _fishLandAnswer = null;
        _fishCatchXp = 0;
        _fishLureIn = 0f;
        _residentsIn = 0f;
        _onlineDeadFor = 0f;
        _hud.QuestGiver = null;
        _hud.QuestMarkAt = null;
    }

    /// <summary>
    /// Extra lines for a game fingerprint: the bag, the worn items, coins, quests, the counts
    /// of remotes, mobs, villagers and vehicles, the explored squares, tutorials and the seed.
    /// </summary>
    internal IEnumerable<string> FingerprintExtras()
    {
        // The bag lists at most TitleDetailChunks item ids, though the count is the full one.
        yield return $"bag: {_player.Inventory.Count} [{string.Join(",", _player.Inventory.Items.Select(i => i.Id).Take(TitleDetailChunks))}]";
        yield return "worn: " + string.Join(",", _player.Equipment.Worn.Select(w => w.Slot + "=" + w.Item.Id));
        yield return $"coins: {_player.Coins}";
        // Nothing follows the colon when no quest is active.
        yield return "quests.active: " + _quests.Active?.Id;
        yield return $"quests.paidSteps: {_quests.PaidSteps.Count}";
        yield return $"remotes: {_remotes.Count}";
        yield return $"mobs: {_entities.Mobs.Count()}";
        yield return $"villagers: {_villagers.Count}";
        yield return $"vehicles: {_vehicles.All.Count()}";
        yield return $"explored: {_explored.Squares}";
        yield return $"tutorials: {_tutorials.Save().Count}";
        yield return $"seed: {_seed}";
    }
}
