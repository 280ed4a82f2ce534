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

/// <summary>The whole loop: walk, mine, place, save, dream.</summary>
public sealed partial class Game : IDisposable
{
    /// <summary>Passes the click to the official window while it is up; otherwise a click on its pill opens it.</summary>
    private bool OfficialPress(Vector2 ui)
    {
        int uiW = Math.Max(1, (int)(_window.FramebufferSize.X / UiScaleFor(_window.FramebufferSize)));
        // While the window is open, every click goes to it and is reported handled, wherever it
        // lands.
        if (_officialWindow is { IsOpen: true })
        {
            _widgets.Click(ui);
            _officialHeld = true;
            return true;
        }

        // The pill shows only at the Gamemaker's bench; the portal lays it out in its own row.
        if (!AtGamemakerBench || OfficialWindow.PillAt(uiW, _screen == Screen.Portal) is not { } pill) return false;
        // The edges are inclusive, so a click on the pill's border counts.
        if (ui.X < pill.X || ui.Y < pill.Y || ui.X > pill.X + pill.W || ui.Y > pill.Y + pill.H) return false;

        OfficialUi.Open(OfficialJournal.Shared);
        _officialHeld = true;
        return true;
    }

    /// <summary>Releases the widget the official window holds; false when it holds none.</summary>
    private bool OfficialRelease()
    {
        if (!_officialHeld) return false;
        _officialHeld = false;
        return true;
    }

    /// <summary>Carries a keystroke to the open official window; false when none is open.</summary>
    private bool OfficialKey(Key key) =>
        _officialWindow is { IsOpen: true } && OfficialUi.OnKeyDown(key, OfficialJournal.Shared);

    private bool OfficialCharacter(char c) =>
        _officialWindow is { IsOpen: true } && OfficialUi.OnCharacter(c, OfficialJournal.Shared);

    /// <summary>Saves and restarts the game with the same command line, so a newly found library is loaded.</summary>
    private void RestartForLibrary()
    {
        // Without a process path there is nothing to start, so the game keeps running unchanged.
        string? exe = Environment.ProcessPath;
        if (exe is null) return;
        GuardedUnsaved(() =>
        {
            // The journal is saved before the new process starts, so the restarted game reads the
            // current state.
            OfficialJournal.Shared?.SaveState();
            var start = new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory,
            };
            // The restarted game gets the same arguments we were started with.
            foreach (string arg in Environment.GetCommandLineArgs().Skip(1)) start.ArgumentList.Add(arg);
            // The new game is started first; only then does this window close.
            try { System.Diagnostics.Process.Start(start); }
            catch (System.ComponentModel.Win32Exception) { return; }   // the start failed: stay running
            // Reached only after the start succeeded. A failed start returns above and leaves this
            // window open.
            _window.Close();
        });
    }

    // ------------------------------ online ------------------------------

    /// <summary>True while an online session exists.</summary>
    private bool Online => _online != null;

    // ------------------------------ private homes ------------------------------

    /// <summary>The name of the key that invites to, accepts and leaves a design.</summary>
    public static string HomeDesignKeyName => Key.C.ToString().ToUpperInvariant();

    /// <summary>Sets the homes up for the session: online the designs come from the server and no blocks are
    /// written back.</summary>
    private void BeginOnlineHomes()
    {
        // Online, the homes never write blocks into the world, since the designs come from the
        // server.
        _homes.WritesBlocks = !Online;
        _personalHomes = Online ? new PersonalHomes(_world) : null;
        _design = new DesignState();
        // Negative infinity stands for no state heard yet. Any invitation in the default state is
        // ignored anyway, because HasInvitation is checked first.
        _designHeardAt = double.NegativeInfinity;
        _designInviteTold = "";
    }

    /// <summary>Applies the server's design views and invitation states.</summary>
    private void TickOnlineDesign(OnlineSession session)
    {
        while (session.DesignViews.TryDequeue(out var view)) ApplyDesignView(view);
        while (session.DesignStates.TryDequeue(out var state))
        {
            _design = state;
            _designHeardAt = session.ClockNow;
            // The inviter is reset to empty when no invitation stands, so a second invitation from
            // the same player rings again.
            if (state.HasInvitation && _designInviteTold != state.From)
            {
                // A bell, once per inviter.
                _designInviteTold = state.From;
                Sfx.Play("level_up", 0.5f);
            }
            else if (!state.HasInvitation) _designInviteTold = "";
        }
    }

    /// <summary>Shows a design from the server; a leaving view restores the local homes.</summary>
    private void ApplyDesignView(DesignView view)
    {
        if (view.Show) _homes.ViewDesign(view.X, view.Z, view.Host, view.Furniture.Select(f => f.ToSaved()));
        else _homes.EndView();
        // Runs after both showing and ending a view, so the personal homes match what is shown.
        SyncPersonalHomes();
    }

    /// <summary>Prop slots as drawn: a design being shown adds its furniture.</summary>
    private List<(string Model, Vector3 Base, bool Flip, int Staff)> DrawnProps()
    {
        var props = VisibleProps();
        // Inside a dungeon the viewed design's props are not drawn.
        if (_homes.Viewing is null || _dungeons.Inside is not null) return props;
        _drawnPropsBuffer.Clear();
        _drawnPropsBuffer.AddRange(props);
        _drawnPropsBuffer.AddRange(_homes.ViewedProps());
        return _drawnPropsBuffer;
    }

    /// <summary>Seconds of invitation left, counted from the clock the design arrived on.</summary>
    private double DesignInvitationLeft(OnlineSession session)
    {
        if (!_design.HasInvitation) return 0;
        // The countdown runs on the session clock. For example, 20 seconds offered and 5 elapsed
        // leaves 15, and it may go below zero.
        return _design.Seconds - (session.ClockNow - _designHeardAt);
    }

    /// <summary>'C' answers the design state: accepts an invitation, leaves a shown design, or invites.
    /// Ignored while chat is open or the key is the voice key.</summary>
    private bool AnswerDesignKey(Key key)
    {
        if (key != Key.C) return false;
        var session = _online;
        if (session is null || !OnlineInPlay || _screen != Screen.None || ChatOpen || VoiceKeyIs(key)) return false;
        // The order matters: accepting an invitation comes before leaving a view, and leaving
        // comes before inviting.
        if (DesignInvitationLeft(session) > 0) { session.SendDesign(DesignAskKind.Accept); return true; }
        if (_design.Viewing || _design.Guests.Count > 0) { session.SendDesign(DesignAskKind.Leave); return true; }
        if (_design.Prompts.Count > 0) { session.SendDesign(DesignAskKind.Invite, _design.Prompts[0]); return true; }
        return false;
    }

    /// <summary>Esc declines a standing invitation. True when one stood.</summary>
    private bool DeclineDesignInvitation()
    {
        var session = _online;
        if (session is null || !OnlineInPlay || _screen != Screen.None || DesignInvitationLeft(session) <= 0) return false;
        session.SendDesign(DesignAskKind.Decline);
        // Clears the invitation at once, so the prompt disappears before the server's next state
        // arrives.
        _design.HasInvitation = false;
        return true;
    }

    internal static string? DesignPromptLine(in DesignState state, double secondsLeft)
    {
        var key = "[" + HomeDesignKeyName + "]";
        // The line shown follows the same order as the key: invitation, then viewing, then guests,
        // then invite prompt.
        if (state.HasInvitation && secondsLeft > 0)
            return $"{state.From.ToUpperInvariant()} INVITES YOU TO THEIR DESIGN - {key} ACCEPT";
        if (state.Viewing)
            return $"VIEWING {state.Host.ToUpperInvariant()}'S DESIGN - {key} BACK TO MINE";
        if (state.Guests.Count > 0)
            return $"{state.Guests[0].ToUpperInvariant()} IS VIEWING YOUR DESIGN - {key} STOP SHOWING";
        if (state.Prompts.Count > 0)
            return $"{key} INVITE {state.Prompts[0].ToUpperInvariant()} TO YOUR DESIGN";
        return null;
    }

    private void DrawDesignPrompt(int uiWidth, int uiHeight)
    {
        if (!Online || !OnlineInPlay || _screen != Screen.None || _online is not { } session) return;
        double left = DesignInvitationLeft(session);
        string? line = DesignPromptLine(_design, left);
        if (line is null) return;
        const int Scale = 2;
        float width = BitmapFont.Measure(line, Scale);
        float x = uiWidth * 0.5f - width * 0.5f;
        float y = uiHeight * 0.5f + 78f;
        bool invited = _design.HasInvitation && left > 0;
        _ui.Rect(x - 10f, y - 6f, width + 20f, BitmapFont.GlyphHeight * Scale + 12f, new Vector4(0.05f, 0.06f, 0.09f, 0.88f));
        _ui.RectOutline(x - 10f, y - 6f, width + 20f, BitmapFont.GlyphHeight * Scale + 12f, 1f, invited ? Widgets.Accent : Widgets.Border);
        _ui.Text(x, y, Scale, invited ? Widgets.Accent : Widgets.White, line);
        // The bar sits 2 pixels under the text box, which pads 6 pixels below the text. Hence 2 +
        // 12 beneath the glyph height.
        float barY = y + BitmapFont.GlyphHeight * Scale + 2f + 12f;
        if (invited)
        {
            _widgets.Bar(x - 10f, barY - 6f, width + 20f, 4f,
                (float)Math.Clamp(left / DesignMsg.InviteSeconds, 0f, 1f), Widgets.Accent);
            _ui.Text(uiWidth * 0.5f - BitmapFont.Measure("ESCAPE DECLINES") * 0.5f, barY + 2f, 1,
                Widgets.Dim, "ESCAPE DECLINES");
        }
        else if (_design.Sent.Count > 0 && !_design.Viewing && _design.Guests.Count == 0)
        {
            var sent = $"INVITATION SENT TO {_design.Sent[0].ToUpperInvariant()}";
            _ui.Text(uiWidth * 0.5f - BitmapFont.Measure(sent) * 0.5f, barY, 1, Widgets.Dim, sent);
        }
    }

    /// <summary>The remote players to draw; none on the menu vista or while the story plays alone.</summary>
    private IReadOnlyCollection<RemotePlayer>? RemotesDrawn => (!_menuVista && !_storyAlone) ? _remotes.All : null;
}
