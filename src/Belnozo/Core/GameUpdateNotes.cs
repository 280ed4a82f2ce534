using Belnozo.World.Features;
using System.Runtime.InteropServices;
using System.Numerics;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Core;
using Belnozo.Rendering;
using static Belnozo.Core.Quests;
using Belnozo.Core.Intro;
using Belnozo.Core.Trailer;
using Belnozo.Rendering.Upscale;
using Belnozo.World.Homesteads;
using Belnozo;
using Silk.NET.Maths;

namespace Belnozo.Core;

// The update notes: the screen, what a world has read of them, and the gift a page hands over.
public sealed partial class Game
{
    /// <summary>Builds the update-notes screen and hooks up its gift and close events.</summary>
    private void InitUpdateNotes()
    {
        _notesScreen = new UpdateNotesScreen(_widgets) { TurnsIn3D = true };
        _notesScreen.PageTaken += TakeUpdateGift;
        _notesScreen.Finished += CloseScreen;
    }

    /// <summary>
    /// Loads the notes from the content folder. Online, with no save, or with a testing save,
    /// every note is unread; otherwise the save's record of read notes is restored.
    /// </summary>
    private void TakeUpdateNotes(SaveData? save, string? savePath)
    {
        _updateNotes.Use(UpdateNotes.In(Paths.ContentRoot));
        _notesWait = 0f;
        if (Online) { _updateNotes.Fresh(); return; }
        // A testing save shows every note afresh, as if no save had been read.
        if (save is null || (savePath is not null && SaveSystem.IsTesting(savePath)))
        {
            _updateNotes.Fresh();
        }
        else
        {
            _updateNotes.RestoreFrom(save.UpdatesSeen);
        }
        if (_updateNotes.Pending.Count > 0)
        {
            Console.WriteLine($"Update notes: {_updateNotes.Pending.Count} to show "
                + $"({string.Join(", ", _updateNotes.Pending.Select(n => n.Version))}).");
        }
    }

    /// <summary>Records which notes this world has read, so they are not shown again on load.</summary>
    private void CaptureUpdateNotes(SaveData data)
    {
        _updateNotes.CaptureTo(data.UpdatesSeen);
    }

    /// <summary>
    /// Once the world has settled on a waiting player - no screen or modal open, no arrival,
    /// intro, cutscene or nap under way, the player alive and no story holding the controls -
    /// opens the unread notes after a short pause. Anything unsettling the player restarts
    /// the pause.
    /// </summary>
    private void OfferUpdateNotes(float dt)
    {
        // While the menu vista is shown notes never open, and the pause is not counted either.
        if (_updateNotes.Pending.Count == 0 || _menuVista)
        {
            return;
        }
        var settled = _screen == Screen.None && !ModalOpen && _arrival is null
                      && _intro is null && _cutscene is null && _player.IsAlive && !StoryHoldsControls
                      && _nap is null;
        // Any unsettled frame restarts the wait, so the notes need 1.2 unbroken settled seconds
        // before they open.
        if (!settled)
        {
            _notesWait = 0f;
            return;
        }
        _notesWait += dt;
        if (_notesWait < 1.2f)
        {
            return;
        }
        _notesScreen.Open(_updateNotes.Pending.ToArray(), _items.Find);
        OpenScreen(Screen.UpdateNotes);
    }

    /// <summary>
    /// The notes' Take: marks the note read, and only the first time. Online the host is asked
    /// for the gift; offline a note that gives one hands it to the player, and what he got is
    /// told to him.
    /// </summary>
    private void TakeUpdateGift(UpdateNote note)
    {
        // Marking before handing out means a second Take on the same note gives nothing, online or
        // off.
        if (_updateNotes.HasSeen(note.Version))
        {
            return;
        }
        _updateNotes.MarkSeen(note);
        if (Online)
        {
            // Online the gift is the host's to give; nothing is handed out locally.
            _online?.SendNotesClaim(note.Version);
        }
        else
        {
            if (!note.Gives)
            {
                return;
            }
            var gift = note.Gift;
            foreach (var line in UpdateGift.Hand(_player, _items.Find, gift))
            {
                Told(line);
            }
            Console.WriteLine($"Update notes: {note.Version} gave {gift.Line()}.");
        }
    }

    /// <summary>The gift's first item turning in place at the spot the page reserves for it: depth
    /// cleared, a preview camera aimed at that point, and the item sized to the page's box.</summary>
    private void DrawGiftPreview(int uiWidth, int uiHeight)
    {
        if (_notesScreen.GiftPreview is not (var what, var cx, var cy, var side))
        {
            return;
        }
        // Screen coordinates are clamped to the UI and mapped to -1..1, with y flipped; a centre
        // at (uiWidth/2, 0) gives (0, 1).
        var x = Math.Clamp(cx, 0f, uiWidth) / uiWidth * 2f - 1f;
        var y = 1f - Math.Clamp(cy, 0f, uiHeight) / uiHeight * 2f;
        // Only depth is cleared so the item draws over the page's colour without being hidden by
        // world geometry.
        _gl.Clear(ClearBufferMask.DepthBufferBit);
        var standOff = WorldScale.ToVoxels(2.5f);
        var eye = BeginPreview(x, y, standOff);
        // The visible height at the stand-off distance, scaled by the box's share of the UI
        // height, and 0.8 of that leaves a margin around the item.
        var size = 2f * standOff * MathF.Tan(_camera.FovDegrees * MathF.PI / 180f * 0.5f)
                   * (side / uiHeight) * 0.8f;
        _scene.DrawItemPreview(what, eye, _elapsed * GravesLookAside, size);
    }
}
