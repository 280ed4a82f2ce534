using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The portal gone live on a server: three pages in place of the editor - SEND a piece, coins or
/// levels to a player, START a thing the server can run, and the PLAYERS who are on - each asked
/// of the server through the gamemaker link and answered along the foot.
/// </summary>
public sealed partial class Portal
{
    private static readonly int[] CountSteps = { 1, 5, 10, 20, 50, 99 };
    private static readonly int[] CoinSteps = { 100, 500, 1000, 5000, 10000, 50000 };
    private static readonly int[] LevelSteps = { 1, 2, 3, 4, 5, 10 };

    /// <summary>How long an asked thing waits for its answer before giving up.</summary>
    private const float AnswerWait = 10f;

    /// <summary>How often the list of players is asked again while it is shown.</summary>
    private const double PlayersEvery = 3.0;

    private IGamemakerLink? _link;
    private int _countAt, _coinsAt = 2, _levelsAt;
    private GmKind? _startKind;
    private GmEntry? _startEntry;

    // The popup: what it asks, the word on its send button, what a send does, and who is chosen.
    private Func<string, ushort>? _popupSend;
    private string _popupVerb = "";
    private int _popupChoice = -1;

    // Every asked thing still waiting, by its number, with how long it has waited.
    private readonly Dictionary<ushort, float> _waiting = new();
    private double _playersAskedAt;

    public bool IsLive => _link != null;

    /// <summary>SEND, START or PLAYERS.</summary>
    public string LivePageName { get; private set; } = "SEND";

    /// <summary>Every button drawn this frame while live; none while the editor is up.</summary>
    public IReadOnlyList<(string? Label, float X, float Y, float W, float H)> LiveButtons =>
        IsLive ? _buttons.Select(b => ((string?)b.Label, b.X, b.Y, b.W, b.H)).ToList() : Array.Empty<(string?, float, float, float, float)>();

    public bool PopupOpen => _popupSend != null;

    /// <summary>The players in the world the popup offers, in the server's order.</summary>
    public IReadOnlyList<string> PopupNames =>
        _link?.Players.Where(p => p.Playing).Select(p => p.Name).ToList() ?? new List<string>();

    internal string PopupTitleForChecks { get; private set; } = "";

    internal string LiveNoteForChecks { get; private set; } = "";

    internal int LiveNoteStatusForChecks { get; private set; }

    public void GoLive(IGamemakerLink link)
    {
        _link = link;
        LivePageName = "SEND";
        _renaming = false;
        ClosePopup();
        // Who is on and what can be started are asked once at once, unpressed.
        AskPlayers();
        link.AskOptions();
    }

    public void GoOffline()
    {
        _link = null;
        ClosePopup();
        _waiting.Clear();
        LiveNoteForChecks = "";
        LiveNoteStatusForChecks = 0;
    }

    private void ClosePopup()
    {
        _popupSend = null;
        _popupChoice = -1;
        PopupTitleForChecks = "";
    }

    private void OpenPopup(string title, string verb, Func<string, ushort> send)
    {
        PopupTitleForChecks = title;
        _popupVerb = verb;
        _popupSend = send;
        _popupChoice = -1;
        AskPlayers();
    }

    /// <summary>Asks the server who is on, and notes when, so a shown list is asked again in time.</summary>
    private void AskPlayers()
    {
        if (_link is not { } link) return;
        link.AskPlayers();
        _playersAskedAt = link.Now;
    }

    /// <summary>A piece picked from the library while live starts its count again.</summary>
    private void PickedLive() => _countAt = 0;

    private void PopupKey(Key key)
    {
        int count = PopupNames.Count;
        switch (key)
        {
            case Key.Escape: ClosePopup(); break;
            case Key.Down: if (count > 0) _popupChoice = Math.Min(count - 1, _popupChoice + 1); break;
            case Key.Up: if (count > 0) _popupChoice = Math.Max(0, _popupChoice - 1); break;
            case Key.Enter: SendToChoice(); break;
        }
    }

    private void SendToChoice()
    {
        var names = PopupNames;
        if (_popupSend is not { } send || _popupChoice < 0 || _popupChoice >= names.Count) return;
        Wait(send(names[_popupChoice]));
        ClosePopup();
    }

    private void Wait(ushort seq)
    {
        _waiting[seq] = 0f;
        LiveNoteForChecks = "ASKED - WAITING FOR THE SERVER";
        LiveNoteStatusForChecks = 102;
    }

    private void TickLive(float dt)
    {
        if (_link is not { } link) return;
        // A list that is shown (the popup, the PLAYERS page) is asked for again every few seconds.
        if ((PopupOpen || LivePageName == "PLAYERS") && link.Now - _playersAskedAt >= PlayersEvery) AskPlayers();
        foreach (var seq in _waiting.Keys.ToList())
        {
            if (link.ResultFor(seq) is { } answer)
            {
                LiveNoteForChecks = answer.Text;
                LiveNoteStatusForChecks = answer.Status;
                _waiting.Remove(seq);
                continue;
            }
            _waiting[seq] += dt;
            if (_waiting[seq] >= AnswerWait)
            {
                LiveNoteForChecks = "THE SERVER DID NOT ANSWER";
                LiveNoteStatusForChecks = 504;
                _waiting.Remove(seq);
            }
        }
    }

    /// <summary>The piece that can be sent: open, and held by the library.</summary>
    private ItemDefinition? Sendable =>
        _current is { } item && item.Id.Length > 0 && _database.Find(item.Id) != null ? item : null;

    private int CountNow(ItemDefinition item) =>
        item.MaxStack > 1 ? Math.Min(item.MaxStack, CountSteps[_countAt]) : 1;

    private void DrawLive(float o)
    {
        var link = _link!;
        float fx = GmTools.FormX + o;
        float bottom = GmTools.FootY + GmTools.FootH;
        GmTools.Heading(_w, fx, GmTools.HeadY, GmTools.FormW, "LIVE ON THE SERVER", LivePageName);
        _ui.Rect(fx, GmTools.FormY, GmTools.FormW, bottom - GmTools.FormY, Widgets.PanelLight);
        _ui.RectOutline(fx, GmTools.FormY, GmTools.FormW, bottom - GmTools.FormY, 1f, Widgets.Border);
        float tabW = (GmTools.FormW - 12f - 8f) / 3f;
        string[] pages = { "SEND", "START", "PLAYERS" };
        for (int i = 0; i < pages.Length; i++)
        {
            string page = pages[i];
            Button(fx + 6f + i * (tabW + 4f), GmTools.FormY + 6f, tabW, "TAB " + page, () =>
            {
                LivePageName = page;
                if (page == "PLAYERS") AskPlayers();
            }, LivePageName == page ? Widgets.AccentSelect : null);
        }
        float r = GmTools.FormY + 6f + ButtonH + 10f;
        switch (LivePageName)
        {
            case "SEND": DrawSendPage(fx, r); break;
            case "START": DrawStartPage(link, fx, r); break;
            default: DrawPlayersPage(link, fx, r); break;
        }

        // The answer along the foot: green for done, amber for not yet online, red for a refusal.
        if (LiveNoteForChecks.Length > 0)
        {
            var ink = LiveNoteStatusForChecks switch
            {
                102 => Widgets.Dim,
                >= 200 and < 300 => Widgets.GoodText,
                501 => Widgets.WarnText,
                _ => Widgets.DangerText,
            };
            _w.Label(fx + 8f, bottom - 16f, 1, GmTools.Fit(LiveNoteForChecks, 1, GmTools.FormW - 16f), ink);
        }
        if (PopupOpen) DrawPopup(o);
    }

    /// <summary>A value between its two arrows, the arrows named for what they step.</summary>
    private void Arrows(float fx, float r, string name, string value, Action less, Action more)
    {
        Button(fx + 6f, r, 90f, name + " <", less);
        _w.LabelCentred(fx + 6f + 90f + 60f, r + 8f, 1, value, Widgets.White);
        Button(fx + 6f + 90f + 120f, r, 90f, name + " >", more);
    }

    private void DrawSendPage(float fx, float r)
    {
        float wide = GmTools.FormW - 12f;
        if (Sendable is { } item)
        {
            int count = CountNow(item);
            _w.Label(fx + 8f, r + 8f, 1, GmTools.Fit(item.Name.ToUpperInvariant(), 1, wide), Widgets.Accent);
            r += ButtonH + 4f;
            if (item.MaxStack > 1)
            {
                Arrows(fx, r, "COUNT", $"X{count}",
                    () => _countAt = Math.Max(0, _countAt - 1), () => _countAt = Math.Min(CountSteps.Length - 1, _countAt + 1));
                r += ButtonH + 4f;
            }
            string id = item.Id, name = item.Name.ToUpperInvariant();
            Button(fx + 6f, r, wide, "SEND TO...", () =>
                OpenPopup($"SEND {name} X{count} TO...", "SEND TO", player => _link!.SendItem(player, id, count)));
            r += ButtonH + 14f;
        }
        int coins = CoinSteps[_coinsAt];
        Arrows(fx, r, "COINS", coins.ToString(),
            () => _coinsAt = Math.Max(0, _coinsAt - 1), () => _coinsAt = Math.Min(CoinSteps.Length - 1, _coinsAt + 1));
        r += ButtonH + 4f;
        Button(fx + 6f, r, wide, "SEND COINS TO...", () =>
            OpenPopup($"SEND {coins} COINS TO...", "SEND TO", player => _link!.SendCoins(player, coins)));
        r += ButtonH + 14f;
        int levels = LevelSteps[_levelsAt];
        Arrows(fx, r, "LEVELS", levels.ToString(),
            () => _levelsAt = Math.Max(0, _levelsAt - 1), () => _levelsAt = Math.Min(LevelSteps.Length - 1, _levelsAt + 1));
        r += ButtonH + 4f;
        Button(fx + 6f, r, wide, "SEND LEVELS TO...", () =>
            OpenPopup($"SEND {levels} LEVELS TO...", "SEND TO", player => _link!.SendLevels(player, levels)));
    }

    private void DrawStartPage(IGamemakerLink link, float fx, float r)
    {
        float wide = GmTools.FormW - 12f;
        foreach (var kind in link.Kinds)
        {
            var captured = kind;
            Button(fx + 6f, r, 200f, kind.Label, () => { _startKind = captured; _startEntry = null; },
                ReferenceEquals(kind, _startKind) ? Widgets.AccentSelect : null);
            _w.Label(fx + 214f, r + 8f, 1, kind.Online ? "ONLINE" : "NOT YET", kind.Online ? Widgets.GoodText : Widgets.WarnText);
            r += ButtonH + 4f;
        }
        if (_startKind is not { } chosen) return;
        r += 6f;
        _w.Label(fx + 8f, r, 1, GmTools.Fit(chosen.Note, 1, wide), Widgets.Dim);
        r += 16f;
        foreach (var entry in chosen.Entries)
        {
            var captured = entry;
            Button(fx + 6f, r, wide, entry.Name.ToUpperInvariant(), () => _startEntry = captured,
                _startEntry == entry ? Widgets.AccentSelect : null);
            r += ButtonH + 2f;
        }
        if (_startEntry is not { } picked) return;
        r += 8f;
        string verb = chosen.Button.ToUpperInvariant();
        Button(fx + 6f, r, wide, verb + "...", () =>
            OpenPopup($"{verb} {picked.Name.ToUpperInvariant()} FOR...", verb,
                player => _link!.Start(chosen.Kind, picked.Id, player)));
    }

    private void DrawPlayersPage(IGamemakerLink link, float fx, float r)
    {
        foreach (var player in link.Players)
        {
            string name = player.Name;
            bool muted = player.VoiceMuted;
            _w.Label(fx + 8f, r + 2f, 1, $"{name.ToUpperInvariant()}  LEVEL {player.Level}", player.Playing ? Widgets.White : Widgets.Dim);
            _w.Label(fx + 8f, r + 14f, 1, $"{player.Phase} AT {player.X}, {player.Y}, {player.Z} - {player.PingMs} MS", Widgets.Dim);
            // The Gamemaker's own row has no mute; a press asks the server, and the list again.
            if (!player.You)
                Button(fx + GmTools.FormW - 136f, r, 130f, muted ? "UNMUTE VOICE" : "MUTE VOICE",
                    () => { Wait(link.Mute(name, !muted)); AskPlayers(); });
            r += RowH + 4f;
        }
        if (link.Players.Count == 0) _w.Label(fx + 8f, r, 1, "NOBODY IS ON", Widgets.Dim);
    }

    private void DrawPopup(float o)
    {
        var names = PopupNames;
        float w = 420f, h = 80f + names.Count * (ButtonH + 4f) + ButtonH + 16f;
        float x = GmTools.ViewX + o + (GmTools.ViewW - w) * 0.5f;
        float y = GmTools.ViewY + (GmTools.ViewH - h) * 0.5f;
        _ui.Rect(x, y, w, h, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));
        _ui.RectOutline(x, y, w, h, 1f, Widgets.Accent);
        _w.LabelCentred(x + w * 0.5f, y + 12f, 1, GmTools.Fit(PopupTitleForChecks, 1, w - 16f), Widgets.White);
        float r = y + 36f;
        for (int i = 0; i < names.Count; i++)
        {
            int at = i;
            Button(x + 10f, r, w - 20f, "PLAYER " + names[i].ToUpperInvariant(), () => _popupChoice = at,
                _popupChoice == i ? Widgets.AccentSelect : null, popup: true);
            r += ButtonH + 4f;
        }
        if (names.Count == 0) { _w.LabelCentred(x + w * 0.5f, r + 6f, 1, "NOBODY IS IN THE WORLD", Widgets.Dim); r += ButtonH; }
        r += 10f;
        if (_popupChoice >= 0 && _popupChoice < names.Count)
            Button(x + 10f, r, 240f, $"{_popupVerb} {names[_popupChoice].ToUpperInvariant()}", SendToChoice, Widgets.Good, popup: true);
        Button(x + w - 130f, r, 120f, "CANCEL", ClosePopup, popup: true);
    }
}
