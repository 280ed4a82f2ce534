/*
 * Edits a DungeonPlaylist's three song lists in place while the panel is open. Open drops the
 * music now playing, loads the song library and resets the tab and both scroll offsets; IsOpen and
 * every input handler depend on _playlist being non-null, and Close clears it. Each Draw lays out
 * the panel from the screen size and records both columns' extents, which OnScroll later uses to
 * decide which list the wheel moves. The buttons and click regions edit the current mood's list
 * directly through closures built during that frame's Draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The editor for the dungeon music playlist.
///
/// Two columns: the playlist the game will play (with up/down/remove), and every song in
/// <c>Content/Music</c> to add to it by clicking. Separate tabs for when a dungeon is fighting,
/// which fall back to the dungeon list while still empty - so the common case is what the existing
/// underground list already did, plus the chance to tune it.
/// </summary>
public sealed class MusicPanel
{
    private readonly Widgets _w;

    /// <summary>The object being edited. Null when closed.</summary>
    private DungeonPlaylist? _playlist;
    private string _title;
    private MusicLibrary? _library;

    /// <summary>0 = whole run (dungeon list), 1 = fighting, 2 = a boss.</summary>
    private int _mood;

    /// <summary>
    /// Matches the default arm of Current and CountFor, which both map to the Dungeon list.
    /// </summary>
    private const int WholeRunMood = 0;

    /// <summary>
    /// Index of the first visible row in each column; OnScroll only floors them at zero, and Draw
    /// clamps the upper end once it knows how many rows fit.
    /// </summary>
    private int _playScroll, _songScroll;

    // Rows are clipped to a window, so a long list scrolls in place rather than spilling.
    private (float X, float W) _playColumn, _songColumn;

    /// <summary>
    /// Indexed by _mood, so the order must stay underground, combat, boss to match Current and
    /// CountFor.
    /// </summary>
    private static readonly (string Tab, string Hint)[] Moods =
    {
        ("UNDERGROUND", "PLAYS THE WHOLE WAY THROUGH - FIGHTS AND BOSSES TOO"),
        ("COMBAT", "A FIGHT SWITCHES OFF THE UNDERGROUND LIST ONLY IF YOU NAME SOME"),
        ("BOSS", "NAME SOME AND THE BOSS OUTRANKS THE OTHER TWO - LEAVE IT EMPTY AND IT DOES NOT"),
    };

    public MusicPanel(Widgets widgets)
    {
        _w = widgets;
        _title = "";
    }

    public bool IsOpen => _playlist != null;

    public void Open(DungeonPlaylist playlist, string title)
    {
        // The music that is playing was chosen from the old list. Dropping it makes the change
        // audible straight away.
        DungeonMusic.Forget();
        // Read again on each Open, so songs added to the folder show up the next time the panel
        // opens.
        _library = DungeonMusic.Library(Paths.Music);
        _playlist = playlist;
        _title = title;
        _mood = WholeRunMood;
        _playScroll = 0;
        _songScroll = 0;
    }

    public void Close() { _playlist = null; _library = null; }

    /// <summary>
    /// While open, every key is reported as handled, but only Escape does anything.
    /// </summary>
    public bool OnKeyDown(Key key)
    {
        if (_playlist == null) return false;
        if (key == Key.Escape) Close();
        return true;
    }

    public bool OnScroll(float delta)
    {
        if (_playlist == null) return false;
        // A positive delta gives -1 and moves toward the top of the list; a zero delta changes
        // nothing.
        int step = -MathF.Sign(delta);
        // Uses the song column's extent stored by the last Draw; any X outside it scrolls the
        // playlist.
        if (_w.Mouse.X >= _songColumn.X && _w.Mouse.X <= _songColumn.X + _songColumn.W)
            _songScroll = Math.Max(0, _songScroll + step);
        else
            _playScroll = Math.Max(0, _playScroll + step);
        return true;
    }

    private List<string> Current => _mood switch
    {
        1 => _playlist!.Combat,
        2 => _playlist!.Boss,
        _ => _playlist!.Dungeon,
    };

    private int CountFor(int mood) => mood switch
    {
        1 => _playlist!.Combat.Count,
        2 => _playlist!.Boss.Count,
        _ => _playlist!.Dungeon.Count,
    };

    public void Draw(int width, int height)
    {
        if (_playlist == null || _library == null) return;

        _w.Dimmer(width, height);
        // Full-screen left- and right-click regions with empty actions, registered before the
        // panel's own controls.
        _w.Hot(0f, 0f, width, height, () => { });
        _w.HotRight(0f, 0f, width, height, () => { });

        // E.g. a 1280x720 screen gives pw 1120, ph 640, px 80 and py 40, centring the panel.
        float pw = Math.Min(1120f, width - 80f);
        float ph = Math.Min(640f, height - 80f);
        float px = (width - pw) * 0.5f;
        float py = (height - ph) * 0.5f;

        _w.Frame(px, py, pw, ph);
        _w.LabelCentred(px + pw * 0.5f, py + 18f, 2, _title.ToUpperInvariant(), Widgets.Accent);

        DrawMoodTabs(px, py + 46f, pw);
        _w.LabelCentred(px + pw * 0.5f, py + 82f, 1, Moods[_mood].Hint, Widgets.Dim);

        float colTop = py + 104f;
        float footerY = py + ph - 58f;
        float colH = footerY - colTop;
        // 12 pixels of margin on each side and a 16-pixel gap between columns: pw 1120 gives two
        // columns 540 wide.
        float colW = (pw - 24f - 16f) * 0.5f;

        // Kept for OnScroll, which runs between frames and has no layout of its own.
        _playColumn = (px + 12f, colW);
        _songColumn = (px + 12f + colW + 16f, colW);
        DrawPlaylist(_playColumn.X, colTop, colW, colH);
        DrawSongs(_songColumn.X, colTop, colW, colH);

        _w.Label(px + 12f, py + ph - 46f, 1,
            "CLICK A SONG ON THE RIGHT TO ADD IT - THE LIST PLAYS TOP TO BOTTOM, THEN REPEATS", Widgets.Dim);

        // Shows the fallback rule: when another mood is selected and the underground list has
        // songs, an empty list here leaves the underground list playing.
        _w.Label(px + 12f, py + ph - 30f, 1,
            _mood != WholeRunMood && CountFor(WholeRunMood) > 0
                ? "LEAVE THIS EMPTY AND THE UNDERGROUND LIST PLAYS RIGHT THROUGH IT"
                : "AN EMPTY MOOD FALLS BACK TO THE WORLD MUSIC IN CONTENT/MUSIC",
            Widgets.Dim);

        _w.Button(px + pw - 132f, py + ph - 46f, 120f, 34f, "DONE", Close);
    }

    private void DrawMoodTabs(float x, float y, float panelWidth)
    {
        // Three tabs with 8-pixel gaps: with pw 1120 each tab is 360 wide, and the row spans 1096
        // pixels inside the 12-pixel margins.
        float tabWidth = (panelWidth - 24f - 16f) / 3f;
        for (int i = 0; i < Moods.Length; i++)
        {
            int captured = i;
            int count = CountFor(i);
            string label = count > 0 ? $"{Moods[i].Tab} ({count})" : Moods[i].Tab;
            // Switching tabs resets only the playlist scroll, because the song column shows the
            // same library for every mood.
            _w.Button(x + 12f + i * (tabWidth + 8f), y, tabWidth, 26f, label,
                () => { _mood = captured; _playScroll = 0; },
                _mood == i ? new Vector4(0.16f, 0.30f, 0.44f, 1f) : Widgets.PanelLight);
        }
    }

    private void DrawPlaylist(float x, float y, float w, float h)
    {
        var list = Current;
        _w.Frame(x, y, w, h, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));
        _w.Label(x + 10f, y + 8f, 1, "THE PLAYLIST - PLAYS IN THIS ORDER", Widgets.Accent);

        if (list.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 10f, 1, "NOTHING CHOSEN", Widgets.Dim);
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f + 6f, 1,
                _mood != WholeRunMood && CountFor(WholeRunMood) > 0
                    ? "THE UNDERGROUND LIST PLAYS RIGHT THROUGH THIS"
                    : "THIS MOOD USES THE WORLD MUSIC",
                Widgets.Dim);
            return;
        }

        float rowY = y + 28f;
        float rowH = 26f;
        // Counts the whole rows that fit below the header, leaving room for the range label: colH
        // 478 gives (478 - 54) / 26, floored to 16 rows.
        int visible = Math.Max(1, (int)((y + h - 26f - rowY) / rowH));
        // Keeps the last page full. With 20 tracks and 16 visible rows, the offset can reach at
        // most 4.
        _playScroll = Math.Clamp(_playScroll, 0, Math.Max(0, list.Count - visible));

        for (int i = _playScroll; i < Math.Min(list.Count, _playScroll + visible); i++)
        {
            DrawPlaylistRow(x, rowY, w, list, i);
            rowY += rowH;
        }
        // E.g. "5-20 OF 20" when scrolled to the end.
        if (list.Count > visible)
            _w.LabelRight(x + w - 10f, y + h - 18f, 1,
                $"{_playScroll + 1}-{Math.Min(list.Count, _playScroll + visible)} OF {list.Count}", Widgets.Dim);
    }

    private void DrawPlaylistRow(float x, float rowY, float w, List<string> list, int index)
    {
        string track = list[index];
        _w.Ui.Rect(x + 8f, rowY, w - 16f, 22f, new Vector4(0.10f, 0.11f, 0.14f, 0.95f));
        _w.Ui.RectOutline(x + 8f, rowY, w - 16f, 22f, 1f, Widgets.Border);

        // A list entry the library cannot resolve is shown in red and marked MISSING, but it stays
        // in the list.
        bool missing = _library!.Resolve(track) == null;
        string name = MusicLibrary.DisplayName(track).ToUpperInvariant();
        if (name.Length > 24) name = name[..24];
        _w.Label(x + 14f, rowY + 7f, 1, $"{index + 1}.", Widgets.Dim);
        _w.Label(x + 42f, rowY + 7f, 1, missing ? $"MISSING: {name}" : name,
            missing ? Widgets.Danger : Widgets.White);

        // Controls on the row itself, so there is no separate pane to point at.
        float ox = x + w - 14f;
        // The closure removes by the index this row had when it was drawn.
        _w.Button(ox - 26f, rowY + 1f, 24f, 20f, "X", () => list.RemoveAt(index), Widgets.Danger);
        int at = index;
        // The swap checks the list's count again when clicked, not only through the enabled flag
        // set during Draw.
        _w.Button(ox - 56f, rowY + 1f, 26f, 20f, "DN",
            () => { if (at + 1 < list.Count) (list[at], list[at + 1]) = (list[at + 1], list[at]); },
            enabled: index + 1 < list.Count);
        _w.Button(ox - 86f, rowY + 1f, 26f, 20f, "UP",
            () => { if (at > 0) (list[at], list[at - 1]) = (list[at - 1], list[at]); },
            enabled: index > 0);
    }

    private void DrawSongs(float x, float y, float w, float h)
    {
        var available = _library!.AllTracks;
        var list = Current;

        _w.Frame(x, y, w, h, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));
        _w.Label(x + 10f, y + 8f, 1, $"ALL SONGS ({available.Count})", Widgets.Accent);

        if (available.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 10f, 1, "NO SONGS IN THE LIBRARY", Widgets.Dim);
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f + 6f, 1, "DROP AN MP3 OR WAV INTO CONTENT/MUSIC", Widgets.Dim);
            return;
        }

        float rowY = y + 28f;
        float rowH = 22f;
        int visible = Math.Max(1, (int)((y + h - 26f - rowY) / rowH));
        _songScroll = Math.Clamp(_songScroll, 0, Math.Max(0, available.Count - visible));

        // Counts how often each library track appears in the current list, keyed by its resolved
        // path and ignoring case, so entries written differently that resolve to the same file
        // count together.
        var inPlaylist = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var track in list)
        {
            string? resolved = _library.Resolve(track);
            if (resolved != null) inPlaylist[resolved] = inPlaylist.GetValueOrDefault(resolved) + 1;
        }

        for (int i = _songScroll; i < Math.Min(available.Count, _songScroll + visible); i++)
        {
            string track = available[i];
            // Only the file name is added to the playlist, and repeats are allowed; they show as
            // X2, X3 and so on.
            string file = Path.GetFileName(track);
            int used = inPlaylist.GetValueOrDefault(track);

            if (_w.Hovered(x + 8f, rowY, w - 16f, 22f))
                _w.Ui.Rect(x + 8f, rowY, w - 16f, 22f, Widgets.PanelLight);

            string name = MusicLibrary.DisplayName(track).ToUpperInvariant();
            if (name.Length > 28) name = name[..28];
            _w.Label(x + 14f, rowY + 6f, 1, name, used > 0 ? Widgets.Accent : Widgets.White);
            if (used > 0)
                _w.LabelRight(x + w - 14f, rowY + 6f, 1, $"X{used}", Widgets.Accent);

            // Each click adds one more copy to the end of the list.
            _w.Hot(x + 8f, rowY, w - 16f, 22f, () => list.Add(file));
            rowY += rowH;
        }

        if (available.Count > visible)
            _w.LabelRight(x + w - 10f, y + h - 18f, 1,
                $"{_songScroll + 1}-{Math.Min(available.Count, _songScroll + visible)} OF {available.Count}", Widgets.Dim);
    }
}
