/*
 * Runs three offline-or-online helpers. The free point is ticked and saved only offline. A graves
 * pilot drives wrapped keyboard and mouse devices to turn the view onto the player's nearest own
 * grave stone and press E, logging status and queuing frames that CaptureGravesShot writes out.
 * The group-quest flow holds a quest start while the party is asked, either through GroupStartHeld
 * or the _handOver hold, and opens the party screen; _partyQuest and _partyAgain carry the held
 * quest and its restart. PartyBegin reruns it with _groupStartCleared set, so GroupStartHeld lets
 * it through once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.Core.Intro;

namespace Belnozo.Core
{
    public sealed partial class Game
    {
        private void TickFreePoint(float dt)
        {
            if (Online) return;
            TickAbandonPlacement(dt);
            // The kit taker is passed as a delegate, so CaptainsKit.Take runs only when _free
            // calls it.
            _free.Tick(StoryFactsNow().Scene(), _player.Position, _player.Facing, _camera.Yaw, _quests, () => CaptainsKit.Take(_player));
        }
        private void FreeStepDone(Quest quest, QuestObjective done)
        {
            if (Online) return;
            _free.StepDone(_player.Position, _player.Facing, _camera.Yaw, _quests, () => CaptainsKit.Take(_player));
        }
        private void CaptureFightPoint(SaveData data)
        {
            // A point is written only offline, while _free holds a frozen point that
            // FightPoints.Applies accepts for the current quests; in every other case null is
            // written.
            data.FightPoint = !Online && _free.Frozen is { } point && FightPoints.Applies(point, _quests)
                ? point.ToSaved() : null;
        }
        private long? FightMarkForSave()
        {
            if (Online) return null;
            // Uses the same test as CaptureFightPoint and gives null when the frozen point has no
            // kit.
            return _free.Frozen is { } point && FightPoints.Applies(point, _quests) ? point.Kit?.Mark : null;
        }
        private void StandTheArrivalKit()
        {
            var kit = _arrivalKit;
            if (kit is null) return;
            // The field is cleared before the kit is stood back, so a second call finds nothing.
            _arrivalKit = null;
            StandTheKitBack("the last free moment", kit);
        }
        // ---- the graves pilot: turns the view onto the player's own grave stone and presses E ----
        private (IKeyboard Keyboard, IMouse Mouse) WrapForTheGravesPilot(IKeyboard keyboard, IMouse mouse)
        {
            // Without the pilot the real devices pass through unchanged. With it, the bot wrappers
            // are kept in fields so TickGravesPilot can move and tap through them.
            if (!GravesPilot) return (keyboard, mouse);
            _gravesKeys = new StoryBot.BotKeyboard(keyboard);
            _gravesMouse = new StoryBot.BotMouse(mouse);
            return (_gravesKeys, _gravesMouse);
        }

        private void TickGravesPilot(float dt)
        {
            if (!GravesPilot || _gravesKeys is null || _gravesMouse is null) return;
            // The keyboard is ticked before every early return below, so a tap already made keeps
            // advancing even when the world is not in play.
            _gravesKeys.Tick();
            _gravesClock += dt;
            _gravesLogIn -= dt;
            if (_gravesLogIn <= 0f)
            {
                // A status line is logged every 2 s of pilot time.
                _gravesLogIn = 2f;
                Console.WriteLine(GravesPilotLine());
            }
            var session = _online;
            if (session is null || !WorldInPlay || !_player.IsAlive || _screen is not Screen.None) return;
            // _gravesPressedAt stays 0 until the first press. The after-press frame is queued
            // once, when that press is more than IsleJumpSnap seconds old.
            if (_gravesPressedAt > 0f && !_gravesAfterShot && _gravesClock - _gravesPressedAt > IsleJumpSnap)
            {
                _gravesAfterShot = true;
                _gravesShotPending = "2_after_the_press";
            }
            // Only this player's own stones count, and map-only marks are skipped; the nearest one
            // is the target.
            var nearby = session.Graves.All.Where(g => g.Mine && !g.MapOnly).OrderBy(g => Vector3.Distance(g.At, _player.Position)).ToList();
            if (nearby.Count == 0) return;
            var target = nearby[0];
            float distance = Vector3.Distance(target.At, _player.Position);
            if (distance < ScourMetres && _mouseCaptured && !_gravesStoneShot)
            {
                // IEEERemainder wraps the yaw error into [-π, π] so the view turns the short way.
                // For example, a raw error of 3π/2 becomes -π/2.
                float wanted = MathF.IEEERemainder(MathF.Atan2(target.At.Z - _player.Position.Z, target.At.X - _player.Position.X) + GravesLookAside - _camera.Yaw, MathF.PI * 2f);
                float wantedPitch = GravesLookDown - _camera.Pitch;
                // An error over 0.08 rad on either axis becomes a mouse move clamped to 60 and 40
                // pixels per tick, so the turn spreads over frames. Aiming time accrues only once
                // both errors are within 0.08.
                if (MathF.Abs(wanted) > 0.08f || MathF.Abs(wantedPitch) > 0.08f)
                    _gravesMouse.MoveBy(new Vector2(Math.Clamp(wanted / LookPerPixel * WorldBossNameUnder, -60f, 60f), Math.Clamp(-wantedPitch / LookPerPixel * WorldBossNameUnder, -40f, 40f)));
                else _gravesAimedFor += dt;
            }
            if (!_gravesStoneShot && _gravesAimedFor > 0.8f)   // the view has held the stone's bearing long enough
            {
                _gravesStoneShot = true;
                // The stone frame is queued once; CaptureGravesShot writes it on a later call.
                _gravesShotPending = "1_stone";
                Console.WriteLine($"PILOT graves: the stone is in view ({distance:F1} voxels off) - its picture is kept.");
            }
            string? prompt = OnlineGravePrompt();
            // E is tapped only after the stone frame, while a prompt shows, and more than 3 s
            // after the last press. Because _gravesPressedAt starts at 0, the first press waits
            // until the pilot clock passes 3 s.
            if (prompt is not null && _gravesStoneShot && _gravesClock - _gravesPressedAt > 3f)
            {
                _gravesKeys.Tap(Key.E, 1);
                _gravesPressedAt = _gravesClock;
                _gravesPresses++;
                Console.WriteLine($"PILOT graves: E pressed at stone {target.Id} (the prompt said '{prompt}'); press {_gravesPresses}.");
            }
        }

        private string GravesPilotLine()
        {
            // With no session the book is empty, so the line reports "none" and zero counts.
            var book = _online?.Graves.All.ToList() ?? [];
            var stones = book.Where(g => g.Mine && !g.MapOnly).OrderBy(g => Vector3.Distance(g.At, _player.Position)).ToList();
            string nearest = stones.Count == 0 ? "none" : $"{stones[0].At.X:F0},{stones[0].At.Y:F0},{stones[0].At.Z:F0} ({Vector3.Distance(stones[0].At, _player.Position):F1} voxels off)";
            int held = _player.CarriedAndWorn(_ => true).Count;
            // Invariant culture keeps the decimal point the same whatever the machine's locale.
            return string.Create(CultureInfo.InvariantCulture,
                $"PILOT graves: {_gravesClock:F0} s - alive {_player.IsAlive}, at {_player.Position.X:F0},{_player.Position.Y:F0},{_player.Position.Z:F0}, health {_player.Health:F0}, holds {held} things and {_player.Coins} coins; " +
                $"the book: {stones.Count} of this player's own stones, {book.Count(g => !g.Mine)} strangers', {book.Count(g => g.MapOnly)} marks; nearest own stone {nearest}; prompt '{OnlineGravePrompt() ?? "-"}'; " +
                $"presses {_gravesPresses}, answers heard {_online?.GraveResultsHeard ?? 0}; screen {_screen}, mouse captured {_mouseCaptured}");
        }

        private void CaptureGravesShot()
        {
            if (_gravesShotPending is not { } filename) return;
            // The pending name is cleared first, so each queued frame is tried once, even when no
            // folder is named or the write fails.
            _gravesShotPending = null;
            string? dir = GravesShots;
            if (dir is null) return;   // the frames are kept only when a folder is named
            try
            {
                var framebuffer = _window.FramebufferSize;
                int w = framebuffer.X, h = framebuffer.Y;
                if (w <= 0 || h <= 0) return;
                var rows = new byte[w * h * 3];
                // Alignment 1 keeps rows of w*3 bytes unpadded, matching the buffer's size; the
                // default of 4 is restored afterwards.
                _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
                _gl.ReadPixels(0, 0, (uint)w, (uint)h, PixelFormat.Rgb, PixelType.UnsignedByte, new Span<byte>(rows));
                _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
                Directory.CreateDirectory(dir);
                // ReadPixels returns the bottom row first, and the rows pass through
                // ProbeShot.FlipRows before the PNG is written.
                PngFile.Write(Path.Combine(dir, filename + ".png"), w, h, ProbeShot.FlipRows(rows, w, h));
                Console.WriteLine($"PILOT graves: kept {filename}.png ({w}x{h}).");
            }
            catch (Exception ex) { Console.WriteLine("PILOT graves: the frame " + filename + " could not be kept: " + ex.Message); }
        }

        // ==================== Quests in a group (the party screen + the hosted state) ====================

        /// <summary>The party screen and the host's shadows of what she hosts - driven off the wire.</summary>
        private void InitGroupQuests()
        {
            _questParty = new QuestPartyScreen(_widgets);
            _questParty.Invite += netId => _online?.PartyCommand(GqCommandKind.Invite, netId);
            _questParty.BeginPressed += PartyBegin;
            _questParty.CancelPressed += PartyCancel;
            // HostedParty gets getters rather than values, so it reads the current entities,
            // player and items each time it uses them.
            _hostedParty = new HostedParty(() => _entities, () => _player, () => _items,
                netId => _remotes.Get(netId) is { Visible: true } remote ? remote.Feet : null,   // a hidden remote gives no position
                mobs => _online?.SendHostMobs(mobs), (seq, pose) => _online?.SendHostPose(seq, pose), strike => _online?.SendHostStrike(strike));
        }

        /// <summary>
        /// In a formed group a quest waits for the party's answer: the quest and its restart are kept, the party is asked,
        /// the party screen opens and this returns true. The restart that follows a yes passes through once.
        /// </summary>
        private bool GroupStartHeld(Quest quest, Action again)
        {
            // This is a one-time pass. PartyBegin sets _groupStartCleared around the restart, and
            // it is cleared both here and in PartyBegin's finally.
            if (_groupStartCleared == quest.Id) { _groupStartCleared = null; return false; }   // the restart that said yes
            // The quest is held only online, in play, in a formed group and with no screen open.
            // In any other case it starts at once.
            if (Online && OnlineInPlay && _online is { Group.Formed: true } session && _screen is Screen.None)
            {
                _partyQuest = quest;
                _partyAgain = again;
                _partyAskedAt = session.ClockNow;
                session.Party.CloseOffer();
                session.AskParty(quest.Id);
                OpenScreen(Screen.QuestParty);
                return true;
            }
            return false;
        }

        /// <summary>Holds a quest for the party's answer when the hand-over rules apply; returns false when the quest goes on
        /// as it is.</summary>
        private bool GroupHandOverHeld(Quest quest, Action again)
        {
            var session = _online;
            if (session is null || !GroupHandOver.Holds(Online, OnlineInPlay, session.Group.Formed, _screen is not Screen.None)) return false;
            // If _handOver refuses the hold, the quest goes on without asking.
            if (!_handOver.Hold(quest, again, session.ClockNow)) return false;
            session.Party.CloseOffer();
            // A false from AskParty means there is no party to ask.
            if (session.AskParty(quest.Id)) return true;
            _handOver.Release();   // there is no party after all: the quest goes on as it is
            return false;
        }

        /// <summary>Opens the party screen for the held hand-over.</summary>
        private void HandOverShowPopup()
        {
            _partyQuest = _handOver.Quest;
            _partyAgain = _handOver.Again;
            _partyAskedAt = _handOver.AskedAt;
            _handOver.PopupOpened();
            OpenScreen(Screen.QuestParty);
        }

        /// <summary>Alone it is: the hold clears, the party screen closes and the quest restarts.</summary>
        private void HandOverBeginAlone()
        {
            // Release hands back the held restart, or null when nothing was held; in that case
            // nothing is cancelled or closed.
            var restart = _handOver.Release();
            if (restart is null) return;
            _online?.PartyCommand(GqCommandKind.Cancel, 0);
            FinishPartyScreen();
            restart();
        }

        /// <summary>The party begins: the hold clears, the screen closes and the held quest restarts past the party check.</summary>
        private void PartyBegin()
        {
            var quest = _partyQuest;
            var again = _partyAgain;
            // The hold is released and the screen closed before the restart runs.
            _handOver.Release();
            _online?.PartyCommand(GqCommandKind.Begin, 0);
            FinishPartyScreen();
            if (quest is not null && again is not null)
            {
                _groupStartCleared = quest.Id;
                // The finally clears the pass even if the restart throws, so a later start of the
                // same quest asks the party again.
                try { again(); } finally { _groupStartCleared = null; }
            }
        }

        /// <summary>Cancels the party ask; a shown hand-over begins alone instead.</summary>
        private void PartyCancel()
        {
            // While the hand-over popup is up, cancelling starts the quest alone rather than
            // dropping it.
            if (_handOver.PopupUp) { HandOverBeginAlone(); return; }
            _online?.PartyCommand(GqCommandKind.Cancel, 0);
            FinishPartyScreen();
        }

        private void FinishPartyScreen()
        {
            // Clearing the held quest and restart means a later PartyBegin restarts nothing.
            _partyQuest = null;
            _partyAgain = null;
            _online?.Party.CloseOffer();
            if (_screen is Screen.QuestParty) CloseScreen();
        }
    }
}
