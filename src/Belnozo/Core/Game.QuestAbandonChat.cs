/*
 * Draws the turning 3D previews for the inventory avatar, the hovered item and the armour forge,
 * and tears the game down on close. It runs quest abandonment: offline it rolls the story back and
 * moves the captain, online it asks the server and times the request out. It also wires the altar
 * screen, the test-save load, the stance at benches, the chat box and the online combat and skill
 * messages. Abandoning leans on shared fields: AbandonCurrentQuest sets _abandonToGiver and
 * _abandonedQuest, and TickAbandonPlacement reads them on later frames. Online, _abandonAsked and
 * _abandonHold gate requests until an answer arrives or TickOnlineAbandon times them out.
 */
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.Rendering.Upscale;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using LiteConsole = System.Console;
using System.Numerics;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Projects the avatar well's anchor into NDC and picks a camera distance so the character fits
    /// the well. It then scissors the character draw to the well's rectangle in framebuffer pixels.
    /// </summary>
    private void DrawInventoryAvatar(int uiWidth, int uiHeight)
    {
        if (!_inventory.TryAvatarWell(out var well))
        {
            return;
        }
        // A zero UI size would divide by zero in the NDC conversion below.
        if (uiWidth <= 0 || uiHeight <= 0)
        {
            return;
        }

        // Maps UI x in [0, uiWidth] to NDC [-1, 1]; a well centred at 480 on a 1920-wide UI gives
        // 480/1920*2-1 = -0.5.
        var xNdc = (well.X + well.W * 0.5f) / uiWidth * 2f - 1f;
        // The sign is flipped because UI y grows downward and NDC y grows upward; the anchor sits
        // GravesLookAside of the well's height below its top, not at its middle.
        var yNdc = 1f - (well.Y + well.H * GravesLookAside) / uiHeight * 2f;
        // Takes the smaller of the height fraction and the width fraction (width divided by
        // GrabBegins), each at 72%, clamped to 0.05..0.6; a 540-tall well on a 1080 UI gives 0.36
        // if width does not limit it.
        var fit = System.Math.Clamp(MathF.Min(well.H * 0.72f / uiHeight, well.W * 0.72f / GrabBegins / uiHeight), 0.05f, 0.6f);
        // Distance is inverse to fit: 1.47/0.36 ≈ 4.08, inside 2.5..16, then converted to voxels,
        // so a smaller well pushes the character farther back.
        var distance = WorldScale.ToVoxels(System.Math.Clamp(1.47f / fit, 2.5f, 16f));
        Vector3 center = BeginPreview(xNdc, yNdc, distance);

        Vector2D<int> real = _window.FramebufferSize;
        // The well is in UI units, so this scale turns it into framebuffer pixels for the scissor
        // box.
        float scale = UiScaleFor(real);
        // The origin is floored and the size ceiled so the box covers every pixel the well
        // touches.
        int x = (int)MathF.Floor(well.X * scale);
        int width = (int)MathF.Ceiling(well.W * scale);
        int height = (int)MathF.Ceiling(well.H * scale);
        // GL scissor y counts from the bottom, so the well's bottom edge (Y+H) is subtracted from
        // the framebuffer height.
        int y = real.Y - (int)MathF.Ceiling((well.Y + well.H) * scale);
        _gl.Enable(GLEnum.ScissorTest);
        // Max(0, …) keeps a negative size from wrapping when cast to uint.
        _gl.Scissor(x, y, (uint)System.Math.Max(0, width), (uint)System.Math.Max(0, height));
        _scene.DrawPreviewCharacter(_player, center, _inventory.AvatarSpin);
        // Scissoring is switched off again so later drawing is not clipped to the well.
        _gl.Disable(GLEnum.ScissorTest);
    }

    private void DrawInventoryHover(int uiWidth, int uiHeight)
    {
        if (!_inventory.TryHoverPreview(out var item, out var pane))
        {
            return;
        }
        if (uiWidth <= 0 || uiHeight <= 0)
        {
            return;
        }

        // Same NDC mapping as the avatar, but centred on the pane's middle in both axes.
        var xNdc = (pane.X + pane.W * 0.5f) / uiWidth * 2f - 1f;
        var yNdc = 1f - (pane.Y + pane.H * 0.5f) / uiHeight * 2f;
        var distance = WorldScale.ToVoxels(2.5f);
        // The item scale follows the pane height relative to 1080 UI rows, divided by
        // WorldBossNameUnder.
        var scale = 1.05f * (pane.H / 1080f) / WorldBossNameUnder;
        GL gl = _gl;
        // Clearing depth makes the preview test only against itself, not against depth left by
        // earlier drawing.
        gl.Clear(ClearBufferMask.DepthBufferBit);

        Vector3 center = BeginPreview(xNdc, yNdc, distance);

        Vector2D<int> real = _window.FramebufferSize;
        float scale2 = UiScaleFor(real);
        int x = (int)MathF.Floor(pane.X * scale2);
        int width = (int)MathF.Ceiling(pane.W * scale2);
        int height = (int)MathF.Ceiling(pane.H * scale2);
        int y = real.Y - (int)MathF.Ceiling((pane.Y + pane.H) * scale2);
        gl.Enable(GLEnum.ScissorTest);
        gl.Scissor(x, y, (uint)System.Math.Max(0, width), (uint)System.Math.Max(0, height));
        float yaw = _inventory.HoverSpin;
        float tilt = _inventory.HoverTilt;
        // Vehicles are tried first at 0.55 of the scale; when that call returns false, the item
        // falls back to the armour or plain item preview.
        if (!_scene.DrawPreviewVehicle(item, center, yaw, scale * 0.55f))
        {
            if (item.Category == ItemCategory.Armour)
            {
                _scene.DrawPreviewArmour(item, center, yaw, scale, tilt);
            }
            else
            {
                _scene.DrawPreviewItem(item, center, yaw, scale, tilt);
            }
        }

        gl.Disable(GLEnum.ScissorTest);
    }

    /// <summary>
    /// The piece on the armour forge, turning over in front of the bench.
    /// </summary>
    private void DrawArmourForgePreview()
    {
        var distance = WorldScale.ToVoxels(2.5f);
        // The NDC spot comes from ArmourForgeScreen, and unlike the inventory previews no scissor
        // box is set.
        var (ndcX, ndcY) = ArmourForgeScreen.PreviewNdc;

        _gl.Clear(ClearBufferMask.DepthBufferBit);

        Vector3 center = BeginPreview(ndcX, ndcY, distance);
        _scene.DrawRawModel(_armourForge.LiveModel, center, _armourForge.PreviewSpin, 1.05f,
            _armourForge.PreviewTilt, null, false);
    }

    private void OnResize(Vector2D<int> size)
    {
        // A zero dimension would make the aspect ratio divide by zero and the viewport empty.
        if (size.X == 0 || size.Y == 0)
        {
            return;
        }

        _gl.Viewport(size);
        _camera.AspectRatio = (float)size.X / size.Y;
    }

    /// <summary>
    /// Closing runs in order: window settings, save, leaving the online session, finishing
    /// recordings, then disposal.
    /// </summary>
    private void OnClosing()
    {
        // The window placement is not saved while _probeSizedWindow is set.
        if (!_probeSizedWindow)
        {
            GraphicsTuning.SaveWindow(Paths.ContentRoot, _fullscreen.Remembered);
        }

        SaveOnQuit();

        LeaveOnline();

        FinishRecordingsOnExit();

        // A window that never came up has nothing to tear down.
        if (_booting)
        {
            return;
        }

        Dispose();
    }

    public void Dispose()
    {
        // Repeat calls return at once, so each resource is disposed at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _gpuTimer?.Dispose();
        ItemThumbnails.Current = null;
        _thumbnailRenderer?.Dispose();
        _ui?.Dispose();
        _water?.Dispose();
        // A throw from the upscaler is logged and swallowed, so the resources after it are still
        // disposed.
        try
        {
            _upscaler?.Dispose();
        }
        catch (System.Exception ex)
        {
            Upscaler.Log("DLSS did not shut down cleanly: " + ex.Message);
        }
        _post?.Dispose();
        _shadows?.Dispose();
        _shadowShader?.Dispose();
        _forge?.Dispose();
        _armourForge?.Dispose();
        _map?.Dispose();
        _portal?.Dispose();
        _sky?.Dispose();
        _weatherPass?.Dispose();
        _scene?.Dispose();
        _world?.Dispose();
        _lodField?.Dispose();
        _lodRenderer?.Dispose();
        // The standby world and its LOD are reached through _standby; when there is no standby,
        // the null checks skip both.
        _standby?.World.Dispose();
        _standby?.Lod.Dispose();
        _standbyLodRenderer?.Dispose();
        _flora?.Dispose();
        _shader?.Dispose();
        _input?.Dispose();
        // Audio goes last: Sfx is detached, then the music, voice and audio objects are disposed.
        Sfx.Detach();
        _music?.Dispose();
        _voice?.Dispose();
        _audio?.Dispose();
    }

    /// <summary>Whether the captain is inside a dungeon or facing the world boss.</summary>
    private bool QuestsAway => _dungeons.Inside != null || _worldBoss != null;

    /// <summary>
    /// Lays the current quest down, rolls the story back to where that step began, and puts the
    /// captain back at the last free moment or where the quest starts.
    /// </summary>
    private void AbandonCurrentQuest()
    {
        // Any open screen is closed first, even when the abandon then stops.
        CloseScreen();
        var quest = _quests.Active;
        // Stops when there is no active quest, when QuestAbandon.Shows says the option is not
        // offered, or while inside a dungeon or facing the world boss.
        if (quest is null || !QuestAbandon.Shows(questActive: true, intro: _intro is not null, StoryHoldsControls) || QuestsAway)
        {
            return;
        }

        // Online, the server decides and nothing local changes here; its answer arrives through
        // HearAbandonAnswer.
        if (Online)
        {
            AskTheServerToAbandon(quest);
            return;
        }

        FreePoint? frozen = _free.Frozen;
        // A frozen free point is used only if FightPoints.Applies to it; it decides whether the
        // captain returns to that moment or to the quest's start.
        FreePoint? hunt = frozen is not null && FightPoints.Applies(frozen, _quests) ? frozen : null;
        var rolledBack = QuestAbandon.Abandoned(_quests);
        // The saved ambush is dropped unless the rollback keeps it; RollBackStoryTo restores story
        // runs from _savedAmbush, so this must come before it.
        if (!QuestAbandon.KeepsTheAmbush(rolledBack))
        {
            _savedAmbush = null;
        }
        RollBackStoryTo(rolledBack);

        // The kit captured at the free point is put back on the player with experience kept.
        CaptainsKit? kit = hunt?.Kit;
        if (kit is not null)
        {
            kit.PutBack(_player, keepExperience: true);
        }

        // The free point is reset only after the hunt point and its kit have been read from it.
        _free.Reset();

        // Remembered so TickAbandonPlacement can ask QuestStartHere where this quest begins.
        _abandonedQuest = quest.Id;

        // With a free point the captain is moved at once, with body facing, camera yaw and
        // _facingYaw all restored together.
        if (hunt is not null)
        {
            FreePoint here = hunt;
            _player.TeleportTo(here.Feet);
            _player.Facing = here.Facing;
            _camera.Yaw = here.CameraYaw;
            _facingYaw = here.CameraYaw;
            PlanAheadOf(_player.Position);
        }
        else
        {
            // Without one, placement waits for TickAbandonPlacement, which tries the journal start
            // for up to 6 seconds.
            _abandonToGiver = true;
            _abandonWait = 0f;
        }

        Told(quest.Title + " ABANDONED");
        LiteConsole.WriteLine($"Quest: {quest.Title} abandoned - back to its first step{(hunt is null ? ", the captain to where it starts" : ", the captain at the last free moment")}.");
    }

    /// <summary>
    /// Asks the server to lay the quest down. Nothing on the client changes until the server answers.
    /// </summary>
    private void AskTheServerToAbandon(Quest quest)
    {
        OnlineSession? session = _online;
        // Refused with a message when there is no session or the session is not in play.
        if (session is null || !OnlineInPlay)
        {
            Told("YOU CANNOT ABANDON A QUEST NOW");
            return;
        }

        // Only one request at a time, and none while the hold from an accepted abandon lasts.
        if (_abandonAsked is not null || _abandonHold)
        {
            return;
        }

        // The id and the session clock let TickOnlineAbandon give up after 20 seconds.
        _abandonAsked = quest.Id;
        _abandonAskedAt = session.ClockNow;
        session.SendQuestReport(new QuestReport
        {
            Kind = StoryKind.Abandon,
            Quest = quest.Id,
            Feet = _player.Position,
        });
        Told("ABANDONING " + quest.Title + "...");
        LiteConsole.WriteLine("Quest: abandoning " + quest.Title + " - the server is asked.");
    }

    private void HearAbandonAnswer(StoryAnswer answer)
    {
        // Any answer ends the pending request, accepted or not.
        _abandonAsked = null;
        if (answer.Verdict == StoryVerdict.Abandoned)
        {
            // The hold blocks new requests for 30 seconds from _abandonHeardAt; 0 is used if the
            // session is already gone.
            _abandonHold = true;
            _abandonedQuest = answer.Name;
            _abandonHeardAt = _online?.ClockNow ?? 0d;
            LiteConsole.WriteLine($"Quest: the server abandoned '{answer.Name}'.");
            return;
        }

        // NotOn gets its own message; every other refusing verdict gets the general one.
        Told(answer.Verdict == StoryVerdict.NotOn ? "THE SERVER IS NOT ON THAT QUEST" : "YOU CANNOT ABANDON THE QUEST NOW");
        LiteConsole.WriteLine($"Quest: the server would not abandon '{answer.Name}': {answer.Verdict}.");
    }

    private void TickOnlineAbandon(OnlineSession session)
    {
        // A request sent at clock 100 with no answer is dropped once the clock passes 120.
        if (_abandonAsked is not null && session.ClockNow - _abandonAskedAt > 20d)
        {
            _abandonAsked = null;
            Told("THE SERVER DID NOT ANSWER - THE QUEST IS AS IT WAS");
        }

        // The hold lifts 30 seconds after the server accepted.
        if (_abandonHold && session.ClockNow - _abandonHeardAt > 30d)
        {
            _abandonHold = false;
        }
    }

    /// <summary>
    /// Restores the quest progress to <paramref name="saved"/> and takes back what the abandoned
    /// step put into the world.
    /// </summary>
    private void RollBackStoryTo(List<SavedQuest> saved)
    {
        // Progress is restored first, so Active and Objective describe the rolled-back step before
        // the quest cards are rebuilt.
        _quests.RestoreFrom(saved);
        _story?.Restored();

        _questCards.Clear();
        if (_quests.Active is { } rolled)
        {
            _questCards.Restore(rolled, _quests.Objective);
        }

        // Clears what the abandoned step left on screen: cutscene, lessons, slowed story time,
        // quest markers and target.
        _cutscene?.Close();
        _lessonCard.Clear();
        _inventory.EndFoodLesson();
        _storyTimeScale = 1f;
        _hud.QuestMarkAt = null;
        _hud.QuestGiver = null;
        _quests.Target = null;

        PaybackRun? payback = _payback;
        if (payback is not null)
        {
            // ToList copies the cast, so the loop does not enumerate a collection that Dismiss may
            // change.
            foreach (Mob sent in payback.Cast.ToList())
            {
                _entities.Dismiss(sent);
            }
        }

        // After the payback cast is dismissed, every remaining mob and local drop is cleared too.
        _entities.ClearMobs();
        _entities.ClearLocalDrops();

        // The wreck chest is rebuilt by round-tripping its own save through OnlineWreckChest; the
        // old one stays if that returns null.
        if (_wreckChest is { } old)
        {
            var restored = OnlineWreckChest(new SaveData { WreckChest = old.Save() });
            if (restored is not null)
            {
                _wreckChest = restored;
            }
        }

        // Story runs come back from the ambush alone, which is null if AbandonCurrentQuest dropped
        // it.
        RestoreStoryRuns(new SaveData { Ambush = _savedAmbush });
        BeginTheBeachQuestIfNone();
    }

    private void TickAbandonPlacement(float dt)
    {
        if (!_abandonToGiver)
        {
            return;
        }

        // Waiting time builds up frame by frame from dt.
        _abandonWait += dt;

        // A journal start wins, and the captain is placed 2.4 units (in voxels) along X from it.
        if (JournalNextStart is { } spot)
        {
            _abandonToGiver = false;
            PutTheCaptainAt(spot + new Vector3(WorldScale.ToVoxels(2.4f), 0, 0));
        }
        else if (_abandonWait > 6f)
        {
            _abandonToGiver = false;
            if (QuestStartHere(_abandonedQuest) is { } giver)
            {
                PutTheCaptainAt(giver);
            }
        }
    }

    private void PutTheCaptainAt(Vector3 at)
    {
        // The given Y only guides the surface lookup; the captain stands 0.05 above the surface
        // top at that x and z.
        Vector3 spot = new(at.X, SurfaceTopAt(at.X, at.Z, at.Y) + 0.05f, at.Z);
        // Unstuck may shift the spot to one where the body fits; when it returns null, the surface
        // spot is used.
        var placed = Unstuck.SpotFor(_world, spot, Player.Width, Player.Height) ?? spot;
        _player.TeleportTo(placed);
        PlanAheadOf(_player.Position);
    }

    /// <summary>
    /// Where the abandoned quest starts: beside the wreck chest, before the farm door, at the
    /// ambush, or otherwise in front of the town.
    /// </summary>
    private Vector3? QuestStartHere(string? questId)
    {
        if (questId is null)
        {
            return null;
        }

        var besideChest = WorldScale.ToVoxels(2.4f);
        var inFrontOfTown = WorldScale.ToVoxels(6f);
        // Each case needs its object to exist, otherwise the town case applies; a Landing quest
        // with no wreck chest goes to the town, and with no town either the result is null.
        return QuestAbandon.StartPlaceOf(questId) switch
        {
            QuestStartPlace.Landing when _wreckChest is { } chest => chest.Position + new Vector3(besideChest, 0f, 0f),
            QuestStartPlace.Farm when _storyFarm is { } farm => farm.BeforeTheDoor(13.5f, 0f),
            QuestStartPlace.Wreck when _savedAmbush is { } ambush => new Vector3(ambush.X, ambush.Y, ambush.Z),
            _ when _storyTown is { } town => new Vector3(town.X + 0.5f + inFrontOfTown, 0f, town.Z + 0.5f),
            _ => null,
        };
    }

    private void InitAltar()
    {
        // The close button both closes the altar screen and clears the game's screen state.
        _altarScreen = new AltarScreen(_widgets);
        _altarScreen.CloseRequested += () =>
        {
            _altarScreen.Close();
            CloseScreen();
        };
        _altarScreen.Offer = OfferAtAltar;
    }

    /// <summary>The place the captain is at names the altar, not the bench he used.</summary>
    private void OpenAltar()
    {
        // The place is named from a reachable bench's position if there is one, else from the
        // player's.
        Vector3 standingAt = _benches.Reachable(_player.Position) is { } nearby ? nearby.Position : _player.Position;
        // The name falls back from the site name in capitals, to a homestead name, to "THE WILDS".
        string where = SiteUnder(standingAt) is { } site ? site.Name.ToUpperInvariant() : HomesteadNameAt(standingAt) ?? "THE WILDS";
        _altarScreen.Open(_player, where);
        OpenScreen(Screen.Altar);
    }

    private bool OfferAtAltar(string ability)
    {
        if (Online)
        {
            // Online, this returns whether the relic offer was sent; the local altar rules are not
            // run.
            return _online is not null && _online.SendOfferRelic(ability);
        }

        (AltarOutcome outcome, int passiveForgotten) = AltarRules.Offer(_player, ability);
        // Offline, the rules apply at once and the screen shows the outcome, then false is
        // returned.
        _altarScreen.ShowAnswer(outcome, ability, passiveForgotten);
        return false;
    }

    /// <summary>
    /// Opens the save named by BW_TESTSAVE straight into the world. Only when it is set, and only once.
    /// </summary>
    private void TryLoadTestSave()
    {
        if (_testSaveTried)
        {
            return;
        }
        // The flag is set before the variable is read, so an unset variable or a failed load is
        // never tried again.
        _testSaveTried = true;

        string? slotName = Environment.GetEnvironmentVariable("BW_TESTSAVE");
        if (string.IsNullOrWhiteSpace(slotName))
        {
            return;
        }

        // A checkpoint by its title, or otherwise a file name.
        string path = StoryCheckpoints.Find(slotName) is { } point
            ? StoryCheckpoints.FileOf(point)
            : slotName;
        // SaveSystem.Read returning null means nothing is loaded and the world is not entered.
        SaveData? data = SaveSystem.Read(path);
        if (data is null)
        {
            LiteConsole.WriteLine($"BW_TESTSAVE: nothing to load for '{slotName}' ({path}).");
            return;
        }

        LiteConsole.WriteLine($"BW_TESTSAVE: loading {Path.GetFileName(path)} - {data.Name}.");
        // The splash and note timers are zeroed before arrival begins.
        _splash = 0f;
        _note = 0f;
        BeginArrival(data.Seed, data, path);
    }

    /// <summary>
    /// Where and how the captain stands at a bench, as decided by <see cref="BenchStaging"/>.
    /// </summary>
    private BenchStaging.Stance StanceAtBench(BenchStaging staging, BenchKind bench, Vector3 at)
    {
        string asset = Benches.AssetOf(bench);
        // The bench's turn comes from the visible props at that spot with the bench's asset.
        int turn = BenchStaging.TurnAt(VisibleProps(), at, asset);
        // Half extents come from the building design; an unresolved asset gives (0, 0).
        var (depthOfIt, reachOfIt) = BuildingDesign.ResolveAsset(asset) is { } resolved
            ? BuildingDesign.FurnitureHalfExtent(resolved, turn)
            : (0f, 0f);
        var place = new BenchStaging.BenchPlace(at, turn, depthOfIt, reachOfIt);
        // The stance is tested with BodyFitsAt and with a check that the camera is not blocked at
        // a point.
        return staging.StanceAt(place, _player.Position,
            BodyFitsAt,
            (Vector3 point) => !IsCameraBlocked(point));
    }

    /// <summary>The body fits at these feet and stands on solid ground.</summary>
    private bool BodyFitsAt(Vector3 feet)
    {
        // The ground block is probed 0.05 below the feet and floored; feet at y 10.0 test block y
        // 9.
        return !_player.CollidesAt(_world, feet) && Blocks.IsSolid(_world.GetBlock((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y - 0.05f), (int)MathF.Floor(feet.Z)));
    }

    /// <summary>The chatbox is open in a joined session.</summary>
    private bool ChatOpen => _chat.IsOpen && _online is not null && _online.Now == OnlineSession.Phase.Joined;

    /// <summary>Whether a press of Enter or T reaches the chatbox rather than one of the game's own verbs.</summary>
    private bool ChatAllowed => ChatBox.MayOpen(Online, OnlineInPlay, _screen == Screen.None, StoryHoldsControls, Napping, _report is { IsOpen: true } || _amount.IsOpen || _salvage.IsOpen);

    /// <summary>
    /// A key struck while nothing else has it. True means the key belongs to the chat and must
    /// not be read as a verb this frame.
    /// </summary>
    private bool ChatKeyDown(Silk.NET.Input.Key key, Silk.NET.Input.IKeyboard keyboard)
    {
        // Either Ctrl or either Shift key counts.
        bool ctrl = keyboard.IsKeyPressed(Silk.NET.Input.Key.ControlLeft) || keyboard.IsKeyPressed(Silk.NET.Input.Key.ControlRight);
        bool shift = keyboard.IsKeyPressed(Silk.NET.Input.Key.ShiftLeft) || keyboard.IsKeyPressed(Silk.NET.Input.Key.ShiftRight);
        // The clipboard is read only for Ctrl+V.
        string? clipboard = ctrl && key == Silk.NET.Input.Key.V ? ClipboardText(keyboard) : null;
        // ChatAllowed is passed along so the chat box decides whether the key opens it.
        return _chat.OnKeyDown(key, ctrl, shift, clipboard, ChatAllowed);
    }

    /// <summary>A submitted line becomes one server call and nothing else.</summary>
    private void SendChatLine(ChatChannel channel, string? target, string text)
    {
        // With no session the line is dropped.
        _online?.SendChat(channel, target, text);
    }

    /// <summary>
    /// A session (re)starts with a clear log, and the first time it is in play says how to talk.
    /// </summary>
    private void TickChat(OnlineSession session, float dt)
    {
        // The Sent handler is attached only once.
        if (!_chatWired)
        {
            _chatWired = true;
            _chat.Sent += SendChatLine;
        }

        // A different session object starts a fresh log, a fresh hint and a new ChatBlocks.
        if (!ReferenceEquals(_chatSession, session))
        {
            _chatSession = session;
            _chatHinted = false;
            _chat.Reset();
            _chat.Blocks = new ChatBlocks(new OnlineLoginStore(null));
        }

        // The welcome's name and net id win; before a welcome the sign-in name and -1 are used.
        _chat.Self = session.Welcome?.Name ?? session.SignIn.Name;
        _chat.SelfNetId = session.Welcome?.NetId ?? -1;
        // Each heard item is shown as its line or else its note; one with neither is ignored.
        foreach (var heard in session.TakeChat())
        {
            switch (heard)
            {
                case { Line: { } line }: _chat.Hear(line); break;
                case { Note: { } note }: _chat.Hear(note); break;
            }
        }

        _chat.Update(dt);

        // An open chat is forced shut once the conditions stop allowing it.
        if (_chat.IsOpen && !ChatAllowed)
        {
            _chat.Close();
        }

        // The hint appears once per session, the first tick it is in play.
        if (!_chatHinted && OnlineInPlay)
        {
            _chatHinted = true;
            _chat.Notice("PRESS ENTER TO CHAT - TYPE /HELP FOR COMMANDS");
        }
    }

    private void DrawChat(int uiWidth, int uiHeight)
    {
        if (!Online || !OnlineInPlay)
        {
            return;
        }

        _chat.Draw(_ui, uiWidth, uiHeight);
        // Bubbles are projected with the camera's view-projection, and BubbleSpot decides where
        // each goes or hides it.
        _chat.DrawBubbles(_ui, uiWidth, uiHeight, _camera.ViewProjection, BubbleSpot);
    }

    /// <summary>
    /// Where a player's chat bubble goes, and whether their name plate is drawn on it. The captain's
    /// own bubble carries no plate; another player's is hidden when they are not visible or occluded.
    /// </summary>
    private (Vector3 Spot, bool ShowPlate)? BubbleSpot(int netId)
    {
        if (netId == _chat.SelfNetId)
        {
            // The captain's own bubble shows only while alive.
            return _player.IsAlive
                ? (Hud.RemotePlateAnchor(_player.VisualFeet), ShowPlate: false)
                : null;
        }

        RemotePlayer? remote = _remotes.Get(netId);
        // Another player's bubble is hidden while RemotesDrawn is null.
        if (remote is not { Visible: true } || RemotesDrawn is null)
        {
            return null;
        }

        Vector3 anchor = Hud.RemotePlateAnchor(remote.Feet);

        // Hidden when entities, drawn villagers or other remotes block the line from the camera.
        if (Hud.OccludedFromEye(_camera.Position, anchor, remote, _entities, DrawnVillagers, _remotes.All))
        {
            return null;
        }

        return (anchor, ShowPlate: true);
    }

    /// <summary>Queues a combat key for the online host.</summary>
    private void OnlineKey(CombatKeys key)
    {
        if (_online is not null)
        {
            // Keys are OR-ed in, so several presses in one frame collect until TakeOnlineCombat
            // takes them.
            _onlineKeys |= key;
        }
    }

    /// <summary>What this machine's own hands said this frame, as the host hears it.</summary>
    private (InputFlags Flags, CombatKeys Keys, byte From) TakeOnlineCombat(CombatHands hands, AimState aimed)
    {
        var flags = InputFlags.None;

        // Flags are set only when the hands are free and neither on a gun nor on a pole.
        if (hands.Free && !hands.Gunner && !hands.Pole)
        {
            if (hands.Left)
            {
                flags |= InputFlags.Attack;
            }

            // Aiming wins over guarding, and guarding needs the right hand with the story not
            // holding controls.
            if (aimed.Aiming)
            {
                flags |= InputFlags.Aim;
            }
            else if (hands.Right && !hands.StoryHolds)
            {
                flags |= InputFlags.Guard;
            }
        }

        // Keys are taken and cleared, so each press is sent once.
        CombatKeys keys = _onlineKeys;
        _onlineKeys = CombatKeys.None;
        return (flags, keys, CombatMsg.SlotOnWire(_player.Hotbar.SelectedIndex));
    }

    /// <summary>
    /// Sends the captain's two skill slots to the session when they change.
    /// </summary>
    private void SendOnlineSkills(OnlineSession session)
    {
        // Nothing is sent unless a slot changed since the last send; the cached values are updated
        // before sending.
        if (_player.SkillF == _skillsSentF && _player.SkillQ == _skillsSentQ)
        {
            return;
        }

        _skillsSentF = _player.SkillF;
        _skillsSentQ = _player.SkillQ;
        session.SendSkills(_skillsSentF, _skillsSentQ);
    }
}
