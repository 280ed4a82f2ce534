using System.Numerics;
using Belnozo.Online;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The online slide, drawn over the title screen. A player with no identity chooses a server
/// once, confirms it by holding, and names a character there. A character from before identities
/// is carried over, quietly with its old token or by asking for its password once. After that the
/// ordinary sign-in runs as steps. Every failure is shown on a plate that offers a way out.
/// </summary>
public sealed class OnlineScreen
{
    internal sealed class Card
    {
        public required ServerEntry Entry { get; set; }
        public ServerStatus Status = ServerStatus.Checking;
        public OnlineAccounts? Accounts;
        public Task<ServerStatus>? Task;
        public CancellationTokenSource? Cancel;

        /// <summary>Since the last time this one was asked, so a dead server is asked about now and
        /// then instead of every time the list draws.</summary>
        public float Age;
    }

    private readonly Widgets _w;
    private readonly OnlineScreenSeams _seams;
    private float _clock;

    // Overridable, so a test can set them.
    /// <summary>This game's release, compared against what a server reports.</summary>
    internal int MyRelease { get; set; } = ReleaseInfo.Current.Release;

    /// <summary>This game's protocol version, compared against what a server reports.</summary>
    internal int MyProtocol { get; set; } = 42;

    /// <summary>How long the version check stays on screen before signing in begins.</summary>
    internal float StageDwell { get; set; } = 0.15f;

    /// <summary>How long typing has to stop before a name is asked about, so a name is not asked
    /// for at every letter.</summary>
    internal float NameCheckDelay { get; set; } = 0.35f;

    // ── Where each clickable thing was last drawn, so a test can find it. ──

    /// <summary>Where the named thing was last drawn, or all zero.</summary>
    internal (float X, float Y, float W, float H) RectOf(string what) =>
        _rects.TryGetValue(what, out var r) ? r : default;
    private readonly Dictionary<string, (float X, float Y, float W, float H)> _rects = new();
    private string _error = "", _note = "";
    private string _user = "", _password = "";
    private string _override;
    private OnlineIdentityStore? _store;
    private OnlineLoginStore? _legacy;
    private OnlineIdentity? _identity;
    private OnlineIdentity? _pending;
    private bool _replacing;
    private ServerEntry? _chosen;
    private OnlineFailure _failure = OnlineFailure.None;
    private PlateFacts _facts;
    private List<Card> _cards = new();
    private int _selected, _firstShown;
    private Task<List<ServerEntry>?>? _directoryTask;
    private CancellationTokenSource? _directoryCancel;

    /// <summary>Server cards drawn at once, at most.</summary>
    internal const int VisibleCards = 4;

    /// <summary>Height of one server card.</summary>
    internal const float CardHeight = 128;

    // ── Holding to confirm the server, so it is not chosen by a press made by accident. ──
    private const float HoldSeconds = 0.6f;
    private float _holdFor;
    private bool _pressing;
    private bool _enterArmed;
    private (float X, float Y, float W, float H) _holdRect;

    // ── The name. Asked about as it is typed, because a name cannot be two people's. ──
    private readonly Dictionary<string, (NameStatus State, string Reason)> _verdicts = new(StringComparer.OrdinalIgnoreCase);
    private Belnozo.Online.OnlineAccounts? _nameAccounts;
    private Task<NameAnswer>? _nameTask;
    private CancellationTokenSource? _nameCancel;
    private string _nameAsked = "";
    private bool _namePending;
    private float _nameDue;
    private Task<IdentityResult>? _signUp;
    private CancellationTokenSource? _signUpCancel;

    // ── Carrying a pre-identity character over, either quietly with its old token or by asking
    //    for its password once. ──
    private RememberedLogin? _legacyLogin;
    private bool _migrating;
    private Task<IdentityResult>? _bind;
    private Task<IdentityResult>? _carry;

    // ── The ordinary sign-in, run as steps rather than in one. ──
    private OnlineAccounts? _accounts;
    private OnlineSession? _session;
    private ServerStatus _status = ServerStatus.Checking;
    private OnlineStage _stage = OnlineStage.Reach;
    private Task<ServerStatus>? _reach;
    private Task<TicketResult>? _signIn;
    private CancellationTokenSource? _connectCancel;
    private float _dwell;
    private float _waitingForSession;
    private bool _worldBegun;

    private const float ServerCheckOnlineSeconds = 20;
    private const float ServerCheckDeadSeconds = 6;

    public OnlineScreen(Widgets widgets, OnlineScreenSeams seams = null)
    {
        _w = widgets;
        _seams = seams ?? new OnlineScreenSeams();
    }

    /// <summary>Where the identity is kept: the usual store, or the one for the host named by
    /// BW_ONLINE_HOST, read when the screen opens.</summary>
    private OnlineIdentityStore Store => _store ??= _seams.Identities?.Invoke(_override) ?? new(null, _override);

    private OnlineLoginStore Legacy => _legacy ??= _seams.Legacy ?? new(null);

    private OnlineAccounts AccountsFor(ServerEntry server) =>
        _seams.AccountsFor?.Invoke(server) ?? new(server.Host, server.UdpPort);

    /// <summary>The character on this computer, or null - for the view, which greets it by name.</summary>
    internal OnlineIdentity? Identity => _identity;

    /// <summary>What the screen last said was wrong, if anything.</summary>
    public string Error => _error;

    /// <summary>The sign-in has a ticket: the session can be started with these.</summary>
    public event Action<OnlineSignIn, OnlineHandoff>? SignedIn;

    /// <summary>A finished sign-in's session is being thrown away.</summary>
    public event Action? SessionDiscarded;

    /// <summary>The player asked for the newer game.</summary>
    public event Action? UpdateRequested;

    /// <summary>Whether a newer game can be fetched from here, so UPDATE NOW has something to do.</summary>
    public bool UpdateOffered { get; set; }

    /// <summary>Whether Enter is held down right now, for holding to confirm.</summary>
    public bool EnterHeld { get; set; }
    public bool Showing { get; private set; }

    public OnlineStep Step { get; private set; } = OnlineStep.Closed;

    // ------------------------------------------------------------------ lifecycle

    public void Open()
    {
        CancelEverything();
        ResetState();
        Showing = true;
        // The override is read on each Open, and a blank value counts as no override.
        _override = _seams.HostOverride?.Invoke() ?? Environment.GetEnvironmentVariable("BW_ONLINE_HOST");
        if (string.IsNullOrWhiteSpace(_override)) _override = null;
        // The store is tied to the override host, so it is rebuilt whenever the override may have
        // changed.
        _store = null;
        var load = Store.Load();
        if (load.State == IdentityState.Ready)
        {
            _identity = load.Identity;
            BeginConnect();
            return;
        }
        if (load.State == IdentityState.Unreadable)
        {
            Fail(OnlineFailure.IdentityUnreadable, Path(Store.FilePath) + ": " + load.Detail);
            return;
        }
        // No identity yet: an older sign-in is carried over if there is one, otherwise the
        // servers are offered.
        if (BeginCarryOver()) return;
        ShowServers();
    }

    public void Close()
    {
        CancelEverything();
        ResetState();
        Showing = false;
        Step = OnlineStep.Closed;
    }

    /// <summary>
    /// This clears everything the player typed or chose. It does not touch running tasks, which
    /// CancelEverything handles.
    /// </summary>
    private void ResetState()
    {
        _error = "";
        _user = "";
        _password = "";
        _identity = null;
        _pending = null;
        _replacing = false;
        _legacyLogin = null;
        _chosen = null;
        _failure = OnlineFailure.None;
        _facts = default;
        _session = null;
        _worldBegun = false;
        _note = "";
        _migrating = false;
        _stage = OnlineStage.Reach;
        _verdicts.Clear();
        _nameDue = 0;
        _holdFor = 0;
        _pressing = false;
        _enterArmed = false;
        _selected = _firstShown = 0;
    }

    // Anything still running behind the slide is of no interest once it is left.
    private void CancelEverything()
    {
        foreach (var card in _cards)
        {
            card.Cancel?.Cancel();
            card.Task = null;
            card.Cancel = null;
        }
        _directoryCancel?.Cancel();
        _directoryTask = null;
        _nameCancel?.Cancel();
        _nameTask = null;
        _signUpCancel?.Cancel();
        _signUp = null;
        _connectCancel?.Cancel();
        _reach = null;
        _signIn = null;
        _bind = null;
        _carry = null;
        // The cards are replaced. Their tasks have already been cancelled above.
        _cards = new();
    }

    // ------------------------------------------------------------------ choices

    /// <summary>Esc: back towards the title screen, or out of the screen altogether.</summary>
    public bool BackOut()
    {
        // The step decides how far back Esc goes. Anything not listed leaves the screen.
        if (!Showing) return false;
        switch (Step)
        {
            case OnlineStep.Servers:
                Leave();
                return true;
            case OnlineStep.Confirm:
                // Nothing is created and nothing is remembered - not even the server that was chosen.
                Step = OnlineStep.Servers;
                _holdFor = 0;
                return true;
            case OnlineStep.Name:
                // Esc during sign-up cancels the request and stays on the form.
                if (Working)
                {
                    _signUpCancel?.Cancel();
                    _signUp = null;
                    _error = "";
                    return true;
                }
                // A replacement character can only be given up by returning to the failure plate
                // it came from.
                if (_replacing) { Fail(OnlineFailure.UnknownAccount); return true; }
                // Back to the server choice, so it is made again rather than assumed again.
                Step = OnlineStep.Servers;
                _error = "";
                return true;
            case OnlineStep.Carry:
                // The password request is dropped without cancelling it. Its token belongs to
                // _connectCancel.
                if (!Working) break;
                _carry = null;
                _error = "";
                return true;
            // Esc does nothing on this plate.
            case OnlineStep.Failed when _failure == OnlineFailure.KeyNotSaved:
                // Leaving here loses the character, so only the plate's own button does that.
                return true;
        }
        Leave();
        return true;
    }

    // Leaving throws away a finished sign-in's session too.
    private void Leave()
    {
        // Checked before Close, because Close clears _session.
        var hadASession = _session != null;
        Close();
        if (hadASession) SessionDiscarded?.Invoke();
    }

    private ServerEntry ServerOf(OnlineIdentity identity) =>
        new(identity.ServerId, identity.ServerName, "", "", identity.Host, identity.UdpPort, 0);

    /// <summary>Forward slashes, however the path was written.</summary>
    private static string Path(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Every failure goes through here. All pending answers are dropped and the facts for the plate
    /// are fixed at this moment. A later change to _status or the names does not change a plate
    /// already shown.
    /// </summary>
    private void Fail(OnlineFailure kind, string detail = "", string said = "", string reason = "", DateTimeOffset? until = null)
    {
        // A question still running behind this one cannot change the answer, and one arriving
        // after would.
        _signUp = null;
        _carry = null;
        _bind = null;
        _reach = null;
        _signIn = null;
        _connectCancel?.Cancel();
        Step = OnlineStep.Failed;
        _failure = kind;
        _error = "";
        _holdFor = 0;
        // This falls back to the server of the stored identity when none was chosen on this visit,
        // for example when the identity already existed at Open.
        var server = _chosen ?? (_identity != null ? ServerOf(_identity) : null);
        // The name falls back in order: the identity, then the character waiting to be saved, then
        // the older sign-in, then an empty string.
        _facts = new PlateFacts(
            server?.Name ?? "THE SERVER", _identity?.Name ?? _pending?.Name ?? _legacyLogin?.Name ?? "",
            _status.Release, _status.Protocol,
            MyRelease, MyProtocol, _status.Max, reason, until, detail, said);
    }

    internal OnlineFailure Failure => _failure;

    /// <summary>The numbers the failure plate names things with - for the checks.</summary>
    internal PlateFacts FactsForChecks => _facts;

    /// <summary>Letting go of the button stops the confirmation, as does letting go of Enter.</summary>
    public void OnPointerUp() { _pressing = false; _holdFor = 0; }

    /// <summary>True while typing goes to the name field or the password field.</summary>
    public bool IsTyping => Showing && !Working
        && Step is OnlineStep.Name or OnlineStep.Carry;

    // While a request is out the screen is waiting on somebody else's machine, so backing out, not
    // the form, is what stays on offer.
    public bool Working => Step switch
    {
        OnlineStep.Name => _signUp != null,
        OnlineStep.Carry => _carry != null,
        _ => false,
    };

    /// <summary>What Enter does on a failure: the plate's primary button.</summary>
    private System.Action PrimaryOfPlate => PlateButtons().FirstOrDefault(b => b.Primary).Action;

    /// <summary>
    /// Control characters are dropped, and the field limits are applied in Append.
    /// </summary>
    public void OnCharacter(char c) { if (IsTyping && !char.IsControl(c)) Append(c.ToString()); }

    private void Append(string text)
    {
        foreach (var c in text)
        {
            if (char.IsControl(c)) continue;
            // A name is limited to 16 characters as typed, before trimming. A password is limited
            // to PasswordMax.
            if (Step == OnlineStep.Name) { if (_user.Length < 16) _user += c; }
            else if (_password.Length < PasswordMax) _password += c;
        }
        if (Step == OnlineStep.Name) NameChanged();
        _error = "";
    }

    public void OnKeyDown(Key key, bool shift = false, bool ctrl = false, string? clipboard = null)
    {
        if (!Showing) return;
        if (key == Key.Escape) { BackOut(); return; }
        bool ok = key is Key.Enter or Key.KeypadEnter;
        switch (Step)
        {
            case OnlineStep.Servers:
                if (key is Key.Left or Key.Up) { Select(_selected - 1); break; }
                if (key is Key.Right or Key.Down) { Select(_selected + 1); break; }
                if (ok) Continue();
                break;
            case OnlineStep.Name:
            case OnlineStep.Carry:
                if (Working) break;
                if (ok) { if (Step == OnlineStep.Name) SubmitName(); else SubmitCarry(); break; }
                if (key == Key.Backspace)
                {
                    if (Step == OnlineStep.Name) { if (_user.Length > 0) _user = _user[..^1]; NameChanged(); }
                    else if (_password.Length > 0) _password = _password[..^1];
                    _error = "";
                    break;
                }
                if (ctrl && key == Key.V && !string.IsNullOrEmpty(clipboard))
                    Append(Step == OnlineStep.Name ? clipboard.ReplaceLineEndings("").Trim() : clipboard.ReplaceLineEndings(""));
                break;
            case OnlineStep.Failed:
                if (ok) PrimaryOfPlate?.Invoke();
                break;
        }
    }

    /// <summary>What the play screen reports about the session: the slide closes once the world
    /// has begun, and a failed session is shown with its reason.</summary>
    public void Observe(OnlineSession session, bool worldBegun, string note)
    {
        _session = session;
        _worldBegun = worldBegun;
        _note = note;
        if (!Showing || Step != OnlineStep.Connecting || _stage != OnlineStage.Character) return;
        // Once the world has begun, the slide hides without Close, so the session and identity
        // stay set.
        if (worldBegun) { Showing = false; Step = OnlineStep.Closed; return; }
        if (session != null && session.Now == OnlineSession.Phase.Failed)
        {
            var (kind, said) = FromSession(session);
            Fail(kind, said: said);
        }
    }

    /// <summary>What a failed session's refusal or message means, as a failure this screen can
    /// show.</summary>
    internal static (OnlineFailure Kind, string Said) FromSession(OnlineSession session)
    {
        // A refusal reason takes priority. Without one, the message text decides, and only two
        // known phrases count as unreachable.
        var said = session.Failure ?? "";
        if (session.Refused is { } reason)
        {
            var kind = reason switch
            {
                RefuseReason.Banned => OnlineFailure.Banned,
                RefuseReason.WrongVersion or RefuseReason.WrongRelease => OnlineFailure.VersionChanged,
                RefuseReason.Full => OnlineFailure.Full,
                RefuseReason.Kicked => OnlineFailure.Kicked,
                RefuseReason.SignedInElsewhere => OnlineFailure.SignedInElsewhere,
                RefuseReason.Restarting => OnlineFailure.Restarting,
                // A ticket the server does not recognise is treated like a game that changed.
                RefuseReason.BadToken => OnlineFailure.VersionChanged,
                _ => OnlineFailure.Generic,
            };
            return (kind, said);
        }
        // These are the same phrases this screen puts into its own failures, for example "CANNOT
        // REACH THE SERVER".
        if (said.Contains("CANNOT REACH")) return (OnlineFailure.Unreachable, said);
        if (said.Contains("STOPPED ANSWERING")) return (OnlineFailure.Unreachable, said);
        return (OnlineFailure.Generic, said);
    }

    public string NameText => _user;

    public static string Masked(int length) => new('*', length);

    public const int PasswordMax = 128;

    /// <summary>Breaks text into rows of at most <paramref name="cells"/> letters, at spaces where
    /// it can and through a word longer than a row.</summary>
    public static List<string> Wrap(string text, int cells)
    {
        var rows = new List<string>();
        var line = "";
        cells = Math.Max(4, cells);
        foreach (var part in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = part;
            while (word.Length > cells)
            {
                if (line.Length > 0) { rows.Add(line); line = ""; }
                rows.Add(word[..cells]);
                word = word[cells..];
            }
            if (line.Length == 0) line = word;
            else if (line.Length + 1 + word.Length <= cells) line = line + " " + word;
            else { rows.Add(line); line = word; }
        }
        if (line.Length > 0) rows.Add(line);
        return rows;
    }

    /// <summary>Why this game cannot join the server, in a few words.</summary>
    public static string UpdateHint(ServerStatus status, int myRelease, int myProtocol)
    {
        if (status.Release == myRelease)
            return $"THE SERVER SPEAKS VERSION {status.Protocol} - YOURS SPEAKS {myProtocol}";
        // A release of 0 or below means this copy is not a release, so no newer or older
        // comparison is made.
        if (myRelease <= 0)
            return $"SERVER ON RELEASE {status.Release} - THIS COPY IS NOT A RELEASE";
        return status.Release > myRelease
            ? $"SERVER ON RELEASE {status.Release}, YOURS {myRelease} - UPDATE TO PLAY"
            : $"YOURS IS {myRelease}, SERVER {status.Release} - IT IS BEING UPDATED";
    }

    private static bool ServerNewer(ServerStatus status, int myRelease) =>
        myRelease > 0 && status.Release > myRelease;

    /// <summary>Which failure a version mismatch is, as the plate explains it.</summary>
    internal static OnlineFailure VersionFailure(ServerStatus status, int myRelease, bool updateOffered)
    {
        if (status.Release == myRelease) return OnlineFailure.WireMismatch;
        if (myRelease <= 0) return OnlineFailure.NotARelease;
        if (status.Release < myRelease) return OnlineFailure.ServerBeingUpdated;
        return updateOffered ? OnlineFailure.UpdateNeeded : OnlineFailure.UpdateOnWebsite;
    }

    // ------------------------------------------------------------------ drawing

    /// <summary>Height of the bar along the top.</summary>
    internal const float BarHeight = 40;

    /// <summary>Width of the ONLINE tab at the left of the bar.</summary>
    internal const float TabWidth = 200;

    /// <summary>A centred column, inset from the edges and no wider than <paramref name="most"/>.</summary>
    private static (float Left, float Width) Column(int width, float most = 1600)
    {
        var inset = Math.Clamp(width * 0.06f, BarHeight, 140);
        var content = MathF.Min(width - inset * 2, most);
        return ((width - content) * 0.5f, content);
    }

    private void Note(string what, float x, float y, float w, float h) => _rects[what] = (x, y, w, h);

    public void Draw(int width, int height)
    {
        if (!Showing) return;
        // Rectangles are recorded again on each draw, so RectOf only reports things drawn this
        // frame.
        _rects.Clear();
        switch (Step)
        {
            case OnlineStep.Servers: DrawServers(width, height); break;
            case OnlineStep.Confirm: DrawConfirm(width, height); break;
            case OnlineStep.Name: DrawName(width, height); break;
            case OnlineStep.Carry: DrawCarry(width, height); break;
            case OnlineStep.Connecting: DrawConnecting(width, height); break;
            case OnlineStep.Failed: OnlinePlate.DrawFailure(_w, width, height, _failure, _facts, PlateButtons(), _clock); break;
        }
    }

    /// <summary>The bar every step shares: the ONLINE tab, what step this is, and a close button.</summary>
    private void DrawChrome(int width, int height, string context, Action back)
    {
        _w.Ui.Rect(0, 0, width, height, MainMenu.ScrimColour(0.9f));
        _w.Ui.Rect(0, 0, width, BarHeight, Widgets.Shade);
        _w.Ui.Rect(0, 0, TabWidth, BarHeight, Widgets.Panel);
        _w.Ui.Rect(0, 0, TabWidth, 1, Widgets.Border);
        _w.Ui.Rect(0, 0, 1, BarHeight, Widgets.Border);
        _w.Ui.Rect(199, 0, 1, BarHeight, Widgets.Border);
        _w.Ui.Rect(0, 37, TabWidth, 3, Widgets.Accent);
        _w.Ui.Rect(TabWidth, 39, width - TabWidth, 1, Widgets.Border);

        Icons.Draw(_w.Ui, Icon.People, 12, 8, 24, Widgets.Accent);
        _w.Label(44, 13, 2, "ONLINE", Widgets.White);

        var cx = width - 4 - 32f;
        var cy = 4f;
        var lit = _w.Hovered(cx, cy, 32, 32);
        _w.Ui.Rect(cx, cy, 32, 32, lit ? Widgets.AccentWash : Widgets.PanelLight);
        _w.Ui.RectOutline(cx, cy, 32, 32, 1, lit ? Widgets.Accent : Widgets.Border);
        if (lit) _w.Ui.Rect(cx, cy, 2, 32, Widgets.Accent);
        Icons.Draw(_w.Ui, Icon.Close, cx + 10, cy + 10, 12, lit ? Widgets.White : Widgets.Dim);
        _w.Hot(cx, cy, 32, 32, back);
        Note("close", cx, cy, 32, 32);
        _w.LabelRight(cx - 14, 16.5f, 1, context, Widgets.Dim);
    }

    private static (Vector4 Colour, string Word) StateOf(ServerStatus status, int myRelease, bool updateOffered) =>
        status.State switch
        {
            ServerState.Online => (Widgets.GoodText, "ONLINE"),
            ServerState.Offline => (Widgets.DangerText, "OFFLINE"),
            ServerState.UpdateRequired =>
                // Still answering: the chip and the button say what is wrong.
                (Widgets.WarnText, "ONLINE"),
            _ => (Widgets.Dim, "CHECKING..."),
        };

    private void DrawServers(int width, int height)
    {
        DrawChrome(width, height, "FIRST VISIT  -  CHOOSE YOUR SERVER",
            () => { Leave(); });
        var (left, content) = Column(width);
        var side = content >= 1380;
        var cardWidth = side ? content - 560 - 56 : content;
        var (scale, title) = Widgets.Fit("CHOOSE YOUR SERVER", content, 5);
        _w.Label(left, 84, scale, title, Widgets.White);
        var (lead, leadText) = Widgets.Fit("YOU CHOOSE ONCE. WHICHEVER YOU PICK BECOMES YOUR SERVER FOR GOOD.", content, 2);
        _w.Label(left, 84 + scale * 7 + 14, lead, leadText, Widgets.Dim);

        var top = 84 + scale * 7 + 14 + lead * 7 + 36;
        const float RowPitch = 142;
        // The rows that fit in the height are capped at VisibleCards and the card count, with at
        // least 1. For example, a height of 1080 with a top of 200 gives 5, which is capped to 4.
        var shown = Math.Min(Math.Min(Math.Max(1, (int)((height - top - 150) / RowPitch)), VisibleCards), Math.Max(1, _cards.Count));
        // Following the player's choice keeps it on screen - the arrows and the click both end here.
        if (_selected >= _firstShown + shown) _firstShown = _selected - shown + 1;
        // The window is clamped after the list has changed, so no empty rows are left at the end.
        _firstShown = Math.Clamp(_firstShown, 0, Math.Max(0, _cards.Count - shown));
        for (var row = 0; row < shown && _firstShown + row < _cards.Count; row++)
        {
            var index = _firstShown + row;
            DrawCard(_cards[index], index, left, top + row * RowPitch, cardWidth);
        }
        if (_cards.Count > shown)
            _w.ScrollTrack(left + cardWidth + 8, top, shown * RowPitch - 14, shown, _cards.Count, _firstShown);

        if (side) DrawNotes(left + cardWidth + 56, top - 6, 560);
        DrawServersFoot(width, height, left, content);
    }

    private void DrawCard(Card card, int index, float x, float y, float w)
    {
        const float H = CardHeight;
        var server = card.Entry;
        var status = card.Status;
        var selected = index == _selected;
        var lit = !selected && _w.Hovered(x, y, w, H);
        var (dot, word) = StateOf(status, MyRelease, UpdateOffered);
        _w.Ui.Rect(x, y, w, H, selected ? Widgets.AccentSelect : lit ? Widgets.AccentWash : Widgets.Panel);
        _w.Ui.RectOutline(x, y, w, H, selected ? 2 : 1, selected ? Widgets.Accent : lit ? Widgets.Fade(Widgets.Accent, 0.5f) : Widgets.Border);
        _w.Ui.Rect(x, y, 4, H, status.State == ServerState.Checking ? Widgets.Fade(Widgets.Border, 0.8f) : dot);

        const float Status = 230;
        var tx = x + 26;
        var textW = w - 26 - Status - BarHeight;
        var (nameScale, name) = Widgets.Fit(server.Name, textW, 3);
        _w.Label(tx, y + 16, nameScale, name, Widgets.White);
        // This assumes about 12 pixels per letter at scale 2, and allows at least 10.
        var cells = Math.Max(10, (int)(textW / 12));
        var line = y + 16 + nameScale * 7 + 12;
        foreach (var note in Wrap(server.Description, cells).Take(2))
        {
            _w.Label(tx, line, 2, note, Widgets.Dim);
            line += 20;
        }
        var chips = y + H - 30;
        var cx = tx;
        if (server.Region.Length > 0) cx += _w.Chip(cx, chips, server.Region, Widgets.Dim) + 8;
        // A chip saying whether this game can join.
        var (newness, newnessColour) = status.State switch
        {
            ServerState.Online => (status.Identity ? "READY TO JOIN" : "OLDER SERVER", status.Identity ? Widgets.GoodText : Widgets.WarnText),
            ServerState.UpdateRequired => ("UPDATE NEEDED", Widgets.WarnText),
            ServerState.Offline => ("NOT ANSWERING", Widgets.DangerText),
            _ => ("", Widgets.Dim),
        };
        if (newness.Length > 0) _w.Chip(cx, chips, newness, newnessColour);

        var sx = x + w - 24 - Status + 8;
        _w.Ui.Rect(sx, y + 22, 10, 10, dot);
        _w.Label(sx + 20, y + 18, 2, word, dot);
        if (status.State is ServerState.Online or ServerState.UpdateRequired)
        {
            var roster = status.Max > 0 ? $"PLAYERS {status.Players} / {status.Max}" : $"PLAYERS {status.Players}";
            _w.Label(sx + 20, y + 46, 2, roster, Widgets.White);
        }
        if (status.State == ServerState.UpdateRequired)
            _w.Label(sx + 20, y + 76, 1, ReleaseNote(status), Widgets.WarnText);
        else if (status.State == ServerState.Online && status.Release > 0)
            _w.Label(sx + 20, y + 76, 1, $"RELEASE {status.Release}", Widgets.Fade(Widgets.Dim, 0.9f));

        Note($"card{index}", x, y, w, H);
        _w.Hot(x, y, w, H, () => Select(index));
    }

    private string ReleaseNote(ServerStatus status)
    {
        // The same release: the protocol is what differs.
        if (status.Release == MyRelease)
            return $"VERSION {status.Protocol} AGAINST YOURS {MyProtocol}";
        return MyRelease > 0 ? $"RELEASE {status.Release} AGAINST YOURS {MyRelease}"
                             : $"RELEASE {status.Release} - THIS IS NOT A RELEASE";
    }

    private void DrawNotes(float x, float y, float width)
    {
        _w.SectionHeading(x, y, width, "ABOUT YOUR SERVER");
        var steps = new[]
        {
            "YOUR CHARACTER LIVES ON THE SERVER YOU CHOOSE.",
            "THE HOUSES YOU BUY BELONG TO THAT SERVER. A HOUSE BOUGHT ON ONE SERVER CAN BELONG TO SOMEONE ELSE ON ANOTHER.",
            "SO YOU CHOOSE ONCE, AND IT STAYS YOUR SERVER FOR GOOD. THERE IS NO CHANGE-SERVER BUTTON.",
            "NO PASSWORD, NO SIGN IN: AFTER THIS THE ONLINE BUTTON TAKES YOU STRAIGHT IN.",
        };
        var yy = y + 32;
        var cells = (int)(width / 12);
        foreach (var step in steps)
        {
            foreach (var row in Wrap(step, cells)) { _w.Label(x, yy, 2, row, Widgets.Dim); yy += 22; }
            yy += 14;
        }
    }

    private void DrawServersFoot(int width, int height, float left, float content)
    {
        var y = height - 84;
        var can = CanContinue;
        var label = ContinueUpdates ? "UPDATE NOW" : "CONTINUE";
        var buttonW = 300f;
        // _selected can be indexed here because SetServers and Select keep it inside the list.
        var note = _cards.Count == 0 ? "NO SERVERS ON THE LIST."
            : _cards[_selected].Status.State switch
        {
            ServerState.Checking => "ASKING THE SERVER HOW IT IS...",
            ServerState.Offline => "THIS SERVER IS NOT ANSWERING RIGHT NOW. YOU CAN WAIT FOR IT, OR CHOOSE ANOTHER.",
            ServerState.UpdateRequired => can
                ? "YOUR GAME IS OUT OF DATE FOR THIS SERVER - UPDATE NOW, THEN CHOOSE IT."
                : "YOUR GAME CANNOT JOIN THIS SERVER YET: " + UpdateHint(_cards[_selected].Status, MyRelease, MyProtocol) + ".",
            _ => "CHOOSE A SERVER, THEN PRESS CONTINUE.",
        };
        var warn = _cards.Count > 0 &&
            _cards[_selected].Status.State is ServerState.Offline or ServerState.UpdateRequired;
        _w.Label(left, y - 30, 1, note, warn ? Widgets.WarnText : Widgets.Dim);
        _w.Button(left, y, TabWidth, 48, "BACK", () => Leave());
        Note("back", left, y, TabWidth, 48);
        _w.Button(left + content - buttonW, y, buttonW, 48, label, Continue, Widgets.Good, can);
        Note("continue", left + content - buttonW, y, buttonW, 48);
        _w.LabelRight(left + content - buttonW - 20, y + 20, 1, "ARROWS  -  CHOOSE      ENTER  -  CONTINUE      ESC  -  BACK", Widgets.Fade(Widgets.Dim, 0.7f));
    }

    private void DrawConfirm(int width, int height)
    {
        DrawChrome(width, height, "FIRST VISIT  -  YOUR SERVER, FOR GOOD", () => BackOut());
        // Confirm is only entered through Continue, which requires a card.
        var card = _cards[_selected];
        var server = card.Entry;
        var (left, content) = Column(width, 1000);
        var cx = width * 0.5f;

        // Centred - the hold button is below the card, and both belong to one instruction.
        const float Block = 538;
        var y = MathF.Max(80, (height - Block) * 0.5f);
        _w.LabelCentred(cx, y, 2, "ONE THING TO KNOW BEFORE YOU CHOOSE", Widgets.Dim);
        var (scale, head) = Widgets.Fit("THIS BECOMES YOUR SERVER FOR GOOD", content, 5);
        y += 34;
        _w.LabelCentred(cx, y, scale, head, Widgets.White);

        y += scale * 7 + 30;
        _w.Frame(left, y, content, 96);
        _w.Ui.Rect(left, y, 4, 96, Widgets.GoodText);
        var (serverScale, serverName) = Widgets.Fit(server.Name, content - 60 - 240, 3);
        _w.Label(left + 28, y + 18, serverScale, serverName, Widgets.White);
        var detailY = y + 18 + serverScale * 7 + 14;
        var dx = left + 28;
        if (server.Region.Length > 0) dx += _w.Chip(dx, detailY, server.Region, Widgets.Dim) + 8;
        _w.Chip(dx, detailY, "READY TO JOIN", Widgets.GoodText);
        var roster = card.Status.Max > 0 ? $"PLAYERS {card.Status.Players} / {card.Status.Max}" : $"PLAYERS {card.Status.Players}";
        _w.LabelRight(left + content - 28, y + 22, 2, roster, Widgets.White);
        _w.LabelRight(left + content - 28, y + 52, 1, $"RELEASE {card.Status.Release}", Widgets.Fade(Widgets.Dim, 0.9f));

        y += 130;
        var steps = new[]
        {
            "YOUR CHARACTER LIVES ON THIS SERVER, AND SO DO THE HOUSES YOU BUY. A HOUSE BOUGHT ON ONE SERVER CAN BELONG TO SOMEONE ELSE ON ANOTHER - SO THE CHOICE CANNOT BE UNDONE.",
            "THERE IS NO CHANGE-SERVER BUTTON. YOU WILL NEVER BE ASKED FOR A PASSWORD: THE GAME KEEPS A KEY FOR YOU, AND ONLINE TAKES YOU STRAIGHT IN FROM NOW ON.",
        };
        var plain = true;
        var cells = (int)(content / 12);
        foreach (var step in steps)
        {
            foreach (var row in Wrap(step, cells))
            {
                _w.Label(left, y, 2, row, plain ? Widgets.White : Widgets.Dim);
                y += 24;
            }
            plain = false;
            y += 10;
        }

        y += 14;
        // Choosing is not undone by backing out, so it takes a held press rather than a click.
        var holdW = MathF.Min(content, 640);
        var holdH = 64f;
        var holdX = cx - holdW * 0.5f;
        _holdRect = (holdX, y, holdW, holdH);
        Note("hold", holdX, y, holdW, holdH);
        var fill = HoldProgress;
        var lit = _w.Hovered(holdX, y, holdW, holdH) || fill > 0;
        _w.Ui.Rect(holdX, y, holdW, holdH, Widgets.Panel);
        if (fill > 0) _w.Ui.Rect(holdX + 1, y + 1, (holdW - 2) * fill, holdH - 2, Widgets.Fade(Widgets.Good, 0.55f));
        _w.Ui.RectOutline(holdX, y, holdW, holdH, 1, lit ? Widgets.GoodText : Widgets.Good);
        var (labelScale, label) = Widgets.Fit("HOLD TO CHOOSE " + serverName.ToUpperInvariant(), holdW - 24, 2);
        _w.LabelCentred(cx, y + (holdH - labelScale * 7) * 0.5f, labelScale, label, Widgets.GoodText);
        _w.Hot(holdX, y, holdW, holdH, () => _pressing = true);
        y += holdH + 14;
        _w.LabelCentred(cx, y, 1, "HOLD THE BUTTON, OR HOLD ENTER, FOR A MOMENT. LETTING GO STOPS IT.", Widgets.Fade(Widgets.Dim, 0.85f));

        y += 28;
        _w.Button(cx - TabWidth / 2, y, TabWidth, 44, "BACK", () => BackOut());
        Note("back", cx - TabWidth / 2, y, TabWidth, 44);
    }

    private void DrawName(int width, int height)
    {
        DrawChrome(width, height,
            "FIRST VISIT  -  CHOOSE A NAME", () => BackOut());
        var (left, content) = Column(width, 900);
        var cx = width * 0.5f;
        // Whole block, vertically centred.
        var y = MathF.Max(76, height * 0.5f - 290);

        var on = (_chosen?.Name ?? "THE SERVER").ToUpperInvariant();
        _w.LabelCentred(cx, y, 2, _replacing ? $"A NEW CHARACTER ON {on}" : $"YOUR CHARACTER ON {on}", Widgets.Dim);
        var (scale, head) = Widgets.Fit("CHOOSE A NAME", content, 5);
        y += 34;
        _w.LabelCentred(cx, y, scale, head, Widgets.White);

        y += scale * 7 + 40;
        DrawNameField(left, y, content);
        y += 84 + 18;
        var final = DrawNameLive(left, y, content, cx);

        var password = _user.Trim();
        y = MathF.Max(y + 90, final + 28);
        if (NameState is not (NameStatus.Empty or NameStatus.Invalid or NameStatus.Taken or NameStatus.NotAllowed))
        {
            _w.LabelCentred(cx, y, 1, "AS SEEN OVER YOUR HEAD", Widgets.Fade(Widgets.Dim, 0.85f));
            var nameline = password.ToUpperInvariant() + "  LVL 1";
            var tag = BitmapFont.Measure(nameline, 3);
            var rx = cx - tag * 0.5f;
            _w.Label(rx, y + 18, 3, password.ToUpperInvariant(), Widgets.White);
            _w.Label(rx + BitmapFont.Measure(password.ToUpperInvariant() + "  ", 3), y + 18, 3, "LVL 1", Widgets.Dim);
        }

        y += 84;
        var promise = new[]
        {
            "THIS NAME IS YOURS FOR GOOD. IT IS SHOWN OVER YOUR HEAD WITH YOUR LEVEL, AND NO TWO PLAYERS SHARE ONE.",
            "THERE IS NO PASSWORD: THE GAME KEEPS A KEY FOR YOUR CHARACTER IN ITS SAVES FOLDER. COPY IT WITH YOUR SAVES TO PLAY FROM ANOTHER COMPUTER.",
        };
        foreach (var paragraph in promise)
        {
            foreach (var row in Wrap(paragraph, (int)(content / 12))) { _w.Label(left, y, 2, row, Widgets.Dim); y += 22; }
            y += 8;
        }

        var buttonY = MathF.Min(height - 84, y + 28);
        var btn = 300f;
        _w.Button(left, buttonY, TabWidth, 48, "BACK", () => BackOut());
        Note("back", left, buttonY, TabWidth, 48);
        var happy = !Working && NameState is not (NameStatus.Empty or NameStatus.Invalid or NameStatus.Taken or NameStatus.NotAllowed);
        _w.Button(left + content - btn, buttonY, btn, 48, Working ? "CREATING..." : "CREATE", SubmitName, Widgets.Good, happy);
        Note("create", left + content - btn, buttonY, btn, 48);
        _w.LabelRight(left + content - btn - 20, buttonY + 20, 1,
            Working ? "ESC  -  CANCEL" : "ENTER  -  CREATE      ESC  -  BACK", Widgets.Fade(Widgets.Dim, 0.7f));
    }

    /// <summary>The name field, coloured by what is known about the name.</summary>
    private void DrawNameField(float x, float y, float width)
    {
        _w.Label(x, y, 1, "YOUR NAME", Widgets.Dim);
        var state = NameState;
        var colour = state switch
        {
            NameStatus.Free => Widgets.GoodText,
            NameStatus.Taken or NameStatus.NotAllowed => Widgets.DangerText,
            NameStatus.Invalid => Widgets.WarnText,
            _ => Widgets.Accent,
        };
        var field = y + 14;
        const float FieldH = 70;
        _w.Ui.Rect(x, field, width, FieldH, Widgets.PanelLight);
        _w.Ui.RectOutline(x, field, width, FieldH, 1, Working ? Widgets.Border : colour);
        _w.Ui.Rect(x, field + FieldH - 3, width, 3, Working ? Widgets.Border : colour);
        Note("field", x, field, width, FieldH);
        // The width of the field divided by 24 pixels per letter at scale 4, less one cell for the
        // caret. Longer text shows only its end.
        var cells = (int)((width - 36) / 24) - 1;
        var full = _user.ToUpperInvariant();
        if (full.Length > cells) full = full[^cells..];
        // The caret blinks twice per second and is hidden while a request is out.
        var caret = !Working && (int)(_clock * 2) % 2 == 0;
        _w.Label(x + 18, field + (FieldH - 28) * 0.5f - 2, 4, full + (caret ? "_" : ""), Widgets.White);
        if (_user.Length == 0 && !caret)
            _w.Label(x + 18, field + (FieldH - 14) * 0.5f, 2, "TYPE A NAME", Widgets.Fade(Widgets.Dim, 0.5f));
        _w.LabelRight(x + width, y, 1, $"{_user.Trim().Length} / 16", Widgets.Fade(Widgets.Dim, 0.8f));
    }

    /// <summary>What is known about the typed name, in sentences a new player can act on. Returns
    /// where the next thing goes.</summary>
    private float DrawNameLive(float x, float y, float width, float cx)
    {
        var (colour, text) = NameState switch
        {
            NameStatus.Empty => (Widgets.Dim, "3 TO 16 LETTERS, NUMBERS, - AND _"),
            NameStatus.Invalid => (Widgets.WarnText, NameReason),
            NameStatus.Waiting or NameStatus.Checking => (Widgets.Dim, "CHECKING IF IT IS FREE" + new string('.', 1 + (int)(_clock * 3) % 3)),
            NameStatus.Free => (Widgets.GoodText, $"{_user.Trim().ToUpperInvariant()} IS FREE"),
            NameStatus.Taken => (Widgets.DangerText, NameReason.Length > 0 ? NameReason : "THAT NAME IS TAKEN"),
            NameStatus.NotAllowed => (Widgets.DangerText, NameReason.Length > 0 ? NameReason : "THAT NAME IS NOT ALLOWED"),
            _ => (Widgets.WarnText, "COULD NOT CHECK - THE SERVER MAY STILL TAKE IT"),
        };
        _w.Ui.Rect(x, y + 4, 12, 12, colour);
        var (scale, shown) = Widgets.Fit(text, width - 28, 2);
        _w.Label(x + 24, y, scale, shown, colour);
        // An error that says something else is shown below the live answer.
        return _error.Length > 0 && !string.Equals(_error, text, StringComparison.Ordinal)
            ? y + 32 + DrawNotice(x, y + 32, width, _error)
            : y + 24;
    }

    /// <summary>Returns its height, so whatever follows is not at a guessed place.</summary>
    private float DrawNotice(float x, float y, float width, string text)
    {
        var rows = Wrap(text, (int)((width - 28) / 12)).Take(2).ToList();
        var h = 22 * rows.Count + 14;
        _w.Ui.Rect(x, y, width, h, Widgets.Fade(Widgets.Danger, 0.18f));
        _w.Ui.RectOutline(x, y, width, h, 1, Widgets.Danger);
        for (var i = 0; i < rows.Count; i++) _w.Label(x + 14, y + 8 + i * 22, 2, rows[i], Widgets.DangerText);
        return h;
    }

    /// <summary>Asking once for the password of a character made before identities, so it can be
    /// carried over.</summary>
    private void DrawCarry(int width, int height)
    {
        DrawChrome(width, height, "WELCOME BACK  -  CARRY YOUR CHARACTER OVER",
            () => BackOut());
        var (left, content) = Column(width, 900);
        var cx = width * 0.5f;
        // Whole block, vertically centred.
        var y = MathF.Max(80, height * 0.5f - 250);
        _w.LabelCentred(cx, y, 2, "YOUR CHARACTER FROM BEFORE THE NEW SIGN-IN", Widgets.Dim);
        var (scale, head) = Widgets.Fit("WELCOME BACK, " + LegacyName.ToUpperInvariant(), content, 5);
        y += 34;
        _w.LabelCentred(cx, y, scale, head, Widgets.White);
        y += scale * 7 + 30;
        const string Why = "THIS CHARACTER WAS MADE WITH A PASSWORD, AND ITS OLD SIGN-IN HAS RUN OUT. "
            + "TYPE THE PASSWORD ONCE: THE GAME THEN KEEPS A KEY FOR IT ON THIS COMPUTER AND "
            + "NEVER ASKS AGAIN. THE PASSWORD IS NOT KEPT.";
        foreach (var row in Wrap(Why, (int)(content / 12))) { _w.Label(left, y, 2, row, Widgets.Dim); y += 22; }

        y += 26;
        _w.Label(left, y, 1, "PASSWORD", Widgets.Dim);
        var field = y + 14;
        const float FieldH = 70;
        _w.Ui.Rect(left, field, content, FieldH, Widgets.PanelLight);
        _w.Ui.RectOutline(left, field, content, FieldH, 1, Working ? Widgets.Border : Widgets.Accent);
        _w.Ui.Rect(left, field + FieldH - 3, content, 3, Working ? Widgets.Border : Widgets.Accent);
        Note("field", left, field, content, FieldH);
        var cells = (int)((content - 36) / 24) - 1;
        var full = Masked(_password.Length);
        if (full.Length > cells) full = full[^cells..];
        var caret = !Working && (int)(_clock * 2) % 2 == 0;
        _w.Label(left + 18, field + (FieldH - 28) * 0.5f - 2, 4, full + (caret ? "_" : ""), Widgets.White);

        y = field + FieldH + 18;
        if (_error.Length > 0) DrawNotice(left, y, content, _error);

        var buttonY = MathF.Min(height - 84, y + 100);
        _w.Button(left, buttonY, TabWidth, 48, "BACK", () => BackOut());
        Note("back", left, buttonY, TabWidth, 48);
        _w.Button(left + content - 300, buttonY, 300, 48, Working ? "CHECKING..." : "CONTINUE",
            SubmitCarry, Widgets.Good, !Working && _password.Length > 0);
        Note("create", left + content - 300, buttonY, 300, 48);
    }

    /// <summary>Every step of the sign-in in the order it is done in, with the one in hand marked.</summary>
    private void DrawConnecting(int width, int height)
    {
        // Stages are compared by their order in the enum. Earlier ones show as done, the current
        // one as in progress, and later ones as waiting.
        OnlinePlate.Mark MarkFor(OnlineStage stage) =>
            stage < _stage ? OnlinePlate.Mark.Done : stage == _stage ? OnlinePlate.Mark.Doing : OnlinePlate.Mark.Waiting;

        var steps = new List<OnlinePlate.Row>();
        var carrying = (_identity?.Name ?? _legacyLogin?.Name ?? "").ToUpperInvariant();
        // Shown first when an older sign-in is being upgraded without asking for a password.
        if (_migrating)
            steps.Add(new("UPGRADING YOUR SIGN-IN", MarkFor(OnlineStage.Upgrade),
                MarkFor(OnlineStage.Upgrade) == OnlinePlate.Mark.Done ? "NO PASSWORD NEEDED" : ""));
        steps.Add(new("REACHING THE SERVER", MarkFor(OnlineStage.Reach),
            _status.State is ServerState.Online or ServerState.UpdateRequired && _status.Players >= 0 && _stage > OnlineStage.Reach
                ? _status.Players == 1 ? "1 PLAYER IN" : $"{_status.Players} PLAYERS IN" : ""));
        steps.Add(new("CHECKING THE VERSION", MarkFor(OnlineStage.Version),
            _stage > OnlineStage.Version ? _status.Release > 0 ? $"RELEASE {_status.Release}" : "THE SAME BUILD" : ""));
        steps.Add(new(carrying.Length > 0 ? "SIGNING IN AS " + carrying : "SIGNING IN", MarkFor(OnlineStage.SignIn),
            _stage > OnlineStage.SignIn ? "WELCOME BACK" : ""));
        steps.Add(new("LOADING YOUR CHARACTER", MarkFor(OnlineStage.Character), _stage == OnlineStage.Character ? _note : ""));

        var current = steps.FindIndex(r => r.State == OnlinePlate.Mark.Doing);
        // Part-way along the one in hand, so the bar moves while a step is going rather than only
        // between them.
        var fraction = steps.Count == 0 ? 0 : (Math.Max(0, current) + 0.5f) / steps.Count;
        var name = current >= 0 ? steps[current].Label : "";
        OnlinePlate.DrawConnecting(_w, width, height, _chosen?.Name ?? "THE SERVER", name, fraction, steps, _clock,
            () => Leave());
        Note("cancel", width * 0.5f - 110, 0, 220, BarHeight);
    }

    // ------------------------------------------------------------------ pointers

    // Puts the screen straight into any state, so a test can draw failures a player can meet but
    // no test server produces at will.
    internal void ForShot(OnlineStep step, IReadOnlyList<(ServerEntry Entry, ServerStatus Status)>? servers = null, int selected = 0,
        string name = "", NameStatus? nameState = null, string nameReason = "",
        string error = "", bool working = false, float hold = 0,
        OnlineFailure failure = OnlineFailure.None, PlateFacts? facts = null,
        OnlineStage stage = OnlineStage.Reach, string note = "",
        string serverName = "BELNOZO OFFICIAL ALPHA", string legacyName = "", int passwordLength = 0,
        bool migrating = false, ServerStatus? status = null, string identityName = "")
    {
        Showing = true;
        Step = step;
        _error = error;
        _user = name;
        _password = new string('x', passwordLength);
        // hold is taken as a fraction of the 0.6 s HoldSeconds, so hold = 0.5 shows the bar half
        // filled.
        _holdFor = hold * 0.6f;
        _failure = failure;
        _facts = facts ?? new PlateFacts(serverName, "", 0, 0, 0, 0, 0, "");
        _stage = stage;
        _note = note;
        _migrating = migrating;
        _status = status ?? new ServerStatus(ServerState.Online, 3, 20, MyRelease, MyProtocol, true);
        _verdicts.Clear();
        _namePending = false;
        _nameTask = null;
        _cards = new();
        _legacyLogin = legacyName.Length > 0 ? new RememberedLogin("play.home-server.example", legacyName, "") : null;
        _identity = identityName.Length > 0
            ? new OnlineIdentity(identityName, "official", serverName, "play.home-server.example", 24642, "x", DateTime.UtcNow) : null;
        _chosen = new ServerEntry("official", serverName, "", "NORTH AMERICA", "play.home-server.example", 24642, 0);
        if (servers != null)
        {
            _cards = servers.Select(s => new Card { Entry = s.Entry, Status = s.Status }).ToList();
            _selected = Math.Clamp(selected, 0, Math.Max(0, _cards.Count - 1));
            _firstShown = 0;
            _chosen = _cards.Count > 0 ? _cards[_selected].Entry : _chosen;
        }
        if (nameState is { } ns && name.Trim().Length > 0)
        {
            _verdicts[name.Trim()] = (ns, nameReason);
            // Waiting is not stored as a verdict. It comes from _namePending, so it is set that
            // way instead of through the dictionary.
            if (ns == NameStatus.Waiting) { _verdicts.Remove(name.Trim()); _namePending = true; }
        }
        // A task from a TaskCompletionSource that is never completed keeps Working true for good.
        // The drawn state is then "request out", and Update never moves it on.
        if (working && step == OnlineStep.Name) _signUp = new TaskCompletionSource<IdentityResult>().Task;
        // This is the same as above for the password form.
        if (working && step == OnlineStep.Carry) _carry = new TaskCompletionSource<IdentityResult>().Task;
    }

    // ------------------------------------------------------------------ choosing

    /// <summary>The servers, in the order they are shown in.</summary>
    internal IReadOnlyList<Card> Cards => _cards;

    public int Selected => _selected;
    internal int FirstShown => _firstShown;

    /// <summary>
    /// An unset, non-numeric or out-of-range value, such as 0 or 70000, falls back to 24642.
    /// </summary>
    private static int OverrideUdp()
    {
        var raw = Environment.GetEnvironmentVariable("BW_ONLINE_UDP");
        return int.TryParse(raw, out var value) && value is > 0 and <= 65535 ? value : 24642;
    }

    /// <summary>The server list: the overriding host alone, or the built-in list at once with the
    /// directory fetched behind it.</summary>
    private void ShowServers()
    {
        Step = OnlineStep.Servers;
        if (_override != null)
        {
            SetServers([ServerDirectory.ForOverride(_override, OverrideUdp())]);
            return;
        }
        // Straight away, from what the build ships - the list is never held up by the fetch.
        SetServers(ServerDirectory.BuiltIn);
        _directoryCancel = new();
        // A test can supply the directory through a seam. Otherwise it is fetched with no extra
        // settings.
        _directoryTask = _seams.Directory?.Invoke(_directoryCancel.Token)
            ?? Belnozo.Online.ServerDirectory.FetchAsync(null, null, _directoryCancel.Token);
    }

    /// <summary>
    /// The list is rebuilt by id. Known cards keep their status and running task, new ones start at
    /// Checking, and cards no longer listed have their status requests cancelled.
    /// </summary>
    private void SetServers(IReadOnlyList<ServerEntry> entries)
    {
        // The highlight stays on the same server id across refreshes. If that id has gone,
        // FindIndex returns -1 and Max makes it 0.
        var keep = _selected < _cards.Count ? _cards[_selected].Entry.Id : null;
        var next = new List<Card>();
        foreach (var entry in entries)
        {
            // A refreshed answer must not forget the status already learned, or every card would
            // turn back to CHECKING every time the list arrived.
            var existing = _cards.FirstOrDefault(c => c.Entry.Id == entry.Id);
            if (existing != null) { existing.Entry = entry; next.Add(existing); }
            else next.Add(new Card { Entry = entry });
        }
        foreach (var gone in _cards.Where(c => !next.Contains(c)))
        {
            gone.Cancel?.Cancel();
            gone.Task = null;
        }
        _cards = next;
        _selected = keep == null ? 0 : Math.Max(0, next.FindIndex(c => c.Entry.Id == keep));
        // VisibleCards is used here. DrawServers sets the final scroll from the rows that actually
        // fit.
        _firstShown = Math.Clamp(_firstShown, 0, Math.Max(0, next.Count - VisibleCards));
        Select(_selected);
        // Only new cards are asked right away. Cards already known are asked again by
        // UpdateServers on their own schedule.
        foreach (var card in next)
            if (card.Task == null && card.Status.State == ServerState.Checking) AskStatus(card);
    }

    /// <summary>Asks one server how it is.</summary>
    private void AskStatus(Card card)
    {
        // A request still running for this card is cancelled first, so the card never has two
        // answers coming.
        card.Cancel?.Cancel();
        card.Cancel = new();
        // The accounts client is made once per card and reused, including by ConfirmServer for the
        // name checks.
        card.Accounts ??= AccountsFor(card.Entry);
        card.Task = card.Accounts.StatusAsync(card.Cancel.Token);
        card.Age = 0;
    }

    /// <summary>
    /// The index is clamped to the list. The window follows it using VisibleCards, and moving the
    /// highlight empties any hold in progress.
    /// </summary>
    internal void Select(int index)
    {
        if (_cards.Count == 0) return;
        _selected = Math.Clamp(index, 0, _cards.Count - 1);
        if (_selected < _firstShown) _firstShown = _selected;
        else if (_selected >= _firstShown + VisibleCards) _firstShown = _selected - VisibleCards + 1;
        _holdFor = 0;
    }

    /// <summary>What Enter and CONTINUE both do on the server picker.</summary>
    internal bool CanContinue => _cards.Count > 0 && _selected < _cards.Count && CanContinueOn(_cards[_selected].Status);

    /// <summary>An online server can be chosen; an out-of-date game can go on only to update, when
    /// the server is newer and an update is on offer.</summary>
    private bool CanContinueOn(ServerStatus status) => status.State == ServerState.Online
        || (status.State == ServerState.UpdateRequired && ServerNewer(status, MyRelease) && UpdateOffered);

    /// <summary>Whether CONTINUE is an update, because the highlighted server needs one.</summary>
    internal bool ContinueUpdates => _cards.Count > 0 && _selected < _cards.Count
        && _cards[_selected].Status.State == ServerState.UpdateRequired;

    /// <summary>
    /// Enter and CONTINUE both end here. An outdated server asks for the update instead of
    /// choosing, and a server that cannot create characters fails at once.
    /// </summary>
    internal void Continue()
    {
        if (Step != OnlineStep.Servers || !CanContinue) return;
        var card = _cards[_selected];
        if (card.Status.State == ServerState.UpdateRequired)
        {
            UpdateRequested?.Invoke();
            return;
        }
        // Identity is the server's report that it can create characters for this sign-in.
        if (!card.Status.Identity)
        {
            // A server that cannot make characters would leave the player with nothing to play.
            _chosen = card.Entry;
            Fail(OnlineFailure.NoNewCharacters);
            return;
        }
        Step = OnlineStep.Confirm;
        _holdFor = 0;
        _pressing = false;
        _enterArmed = false;
    }

    /// <summary>
    /// This is a fraction from 0 to 1 that drives the fill width. For example, 0.3 s held gives
    /// 0.5.
    /// </summary>
    internal float HoldProgress => Math.Clamp(_holdFor / HoldSeconds, 0, 1);

    /// <summary>The server is chosen: the name comes next.</summary>
    internal void ConfirmServer()
    {
        if (_cards.Count == 0) return;
        _chosen = _cards[_selected].Entry;
        // The card's accounts client is reused where there is one, so name checks go to the same
        // host and port as its status.
        _nameAccounts = _cards[_selected].Accounts ?? AccountsFor(_chosen);
        _holdFor = 0;
        _pressing = false;
        // This is the record that ends asking people for the server, so it has to be writable
        // before anything else changes.
        if (!Store.CanWrite(out var trouble)) { Fail(OnlineFailure.CannotSave, trouble); return; }
        BeginName();
    }

    /// <summary>
    /// Runs every frame while the hold button is shown. Enter counts only once it has been seen
    /// released on this step, so a key still held from the previous screen cannot fill the hold on
    /// its own.
    /// </summary>
    private void UpdateConfirm(float dt)
    {
        // A button held from before this screen opened does not count until it has been let go.
        if (!EnterHeld) _enterArmed = true;
        var enter = EnterHeld && _enterArmed;
        var onButton = _pressing && Inside(_holdRect, _w.Mouse);
        // A press that has left the button stops.
        if (_pressing && !onButton) _pressing = false;
        // Letting go of both Enter and the button empties the bar at once, so a half-finished hold
        // never carries over to a later press.
        if (!enter && !onButton) { _holdFor = 0; return; }
        _holdFor += dt;
        // With HoldSeconds at 0.6, a 60 fps frame adds about 0.0167, so the server is chosen on
        // about the 36th frame held.
        if (_holdFor >= HoldSeconds) { _enterArmed = false; ConfirmServer(); }
    }

    private static bool Inside((float X, float Y, float W, float H) r, Vector2 p) =>
        p.X >= r.X && p.X <= r.X + r.W && p.Y >= r.Y && p.Y <= r.Y + r.H;

    private void BeginName(string prefill = "")
    {
        Step = OnlineStep.Name;
        _user = prefill;
        _error = "";
        _verdicts.Clear();
        _namePending = false;
        _nameTask = null;
        NameChanged();
    }

    /// <summary>What this screen says about the name as it will be sent - one rule, so what it
    /// says next to the field and what it allows cannot drift apart.</summary>
    internal NameStatus NameState
    {
        get
        {
            var name = _user.Trim();
            if (name.Length == 0) return NameStatus.Empty;
            if (NetProtocol.NameProblem(name) != null) return NameStatus.Invalid;
            // _verdicts ignores case, so "Bob" and "BOB" share one answer.
            if (_verdicts.TryGetValue(name, out var verdict)) return verdict.State;
            return _namePending ? NameStatus.Waiting : NameStatus.Checking;
        }
    }

    internal string NameReason
    {
        get
        {
            var name = _user.Trim();
            // An empty name has no reason to show, even though NameProblem may report one for it.
            if (NetProtocol.NameProblem(name) is { } problem) return name.Length == 0 ? "" : problem;
            return _verdicts.TryGetValue(name, out var verdict) ? verdict.Reason : "";
        }
    }

    /// <summary>
    /// This is called on every edit. If the name being asked about no longer matches the text, the
    /// request is cancelled. The countdown restarts, so a check goes out only after NameCheckDelay
    /// of quiet.
    /// </summary>
    private void NameChanged()
    {
        var name = _user.Trim();
        var typable = name.Length > 0 && NetProtocol.NameProblem(name) is null;
        // The comparison ignores case, the same as _verdicts, so changing only the case of a name
        // keeps the request already out.
        if (_nameTask != null && !string.Equals(_nameAsked, name, StringComparison.OrdinalIgnoreCase))
        {
            _nameCancel?.Cancel();
            _nameTask = null;
        }
        var asking = _nameTask != null && string.Equals(_nameAsked, name, StringComparison.OrdinalIgnoreCase);
        // A check is due only for a name that passes the local rules, has no stored verdict yet,
        // and is not already being asked about.
        _namePending = typable && !_verdicts.ContainsKey(name) && !asking;
        // The delay is reset even when no check is due. This is harmless, because the countdown
        // only runs while _namePending is set.
        _nameDue = NameCheckDelay;
    }

    private void AskName()
    {
        var name = _user.Trim();
        // These guards repeat NameChanged's rule, because the name may have changed or gained a
        // verdict between the countdown and now.
        if (name.Length == 0 || NetProtocol.NameProblem(name) != null || _verdicts.ContainsKey(name) || _nameAccounts == null) return;
        _nameCancel?.Cancel();
        _nameCancel = new();
        _nameAsked = name;
        _nameTask = _nameAccounts.NameCheckAsync(name, _nameCancel.Token);
    }

    /// <summary>
    /// This runs every frame on the name step. It counts down to a name check, records name
    /// answers, and finishes a sign-up.
    /// </summary>
    private void UpdateName(float dt)
    {
        if (_namePending)
        {
            _nameDue -= dt;
            if (_nameDue <= 0) { _namePending = false; AskName(); }
        }
        // The answer is stored under the name that was asked, not the current text. A late answer
        // still fills the cache for when that name is typed again.
        if (_nameTask is { IsCompleted: true } task)
        {
            // A failed or cancelled check counts as "not asked". It is shown as "could not check",
            // and CREATE stays allowed.
            var answer = task.IsCompletedSuccessfully ? task.Result : NameAnswer.NotAsked;
            var asked = _nameAsked;
            _nameTask = null;
            if (!answer.Asked) _verdicts[asked] = (NameStatus.NotAsked, "");
            else if (answer.Available) _verdicts[asked] = (NameStatus.Free, "");
            else _verdicts[asked] = (answer.Reason.Contains("NOT ALLOWED") ? NameStatus.NotAllowed : NameStatus.Taken, answer.Reason);
        }
        if (_signUp is { IsCompleted: true } up)
        {
            // A faulted or cancelled sign-up becomes a plain failure with a reason, so SignedUp
            // always gets a result.
            var result = up.IsCompletedSuccessfully ? up.Result : IdentityResult.Fail("CANNOT REACH THE SERVER");
            _signUp = null;
            _signUpCancel = null;
            SignedUp(result);
        }
    }

    /// <summary>
    /// Refused names are stopped here with a message instead of being sent. Waiting, Checking and
    /// NotAsked are allowed through, and the server makes the final decision.
    /// </summary>
    internal void SubmitName()
    {
        if (Step != OnlineStep.Name || Working || _nameAccounts == null) return;
        var name = _user.Trim();
        var state = NameState;
        if (state == NameStatus.Empty) { _error = $"CHOOSE A NAME"; return; }
        if (state == NameStatus.Invalid) { _error = NetProtocol.NameProblem(name) ?? "THAT NAME WILL NOT DO"; return; }
        if (state is NameStatus.Taken or NameStatus.NotAllowed)
        {
            _error = NameReason.Length > 0 ? NameReason : "THAT NAME IS TAKEN";
            return;
        }
        // A name that cannot be saved is not a character the player will have when they close the
        // game.
        if (!Store.CanWrite(out var trouble)) { Fail(OnlineFailure.CannotSave, trouble); return; }
        _error = "";
        _signUpCancel = new();
        _signUp = _nameAccounts.RegisterIdentityAsync(name, _signUpCancel.Token);
    }

    /// <summary>
    /// An OK result becomes the stored identity. The archive step happens before the save, and a
    /// failed save keeps the identity in _pending so the plate can try again.
    /// </summary>
    private void SignedUp(IdentityResult result)
    {
        var name = _user.Trim();
        if (result.Ok)
        {
            var server = _chosen!;
            // The name comes from result.Name, so whatever spelling the server settled on is the
            // one stored.
            var identity = new OnlineIdentity(result.Name, server.Id, server.Name, server.Host, server.UdpPort, result.Secret, DateTime.UtcNow);
            // Replacing a character archives the old one rather than erasing it.
            if (_replacing) Store.Archive(DateTime.UtcNow);
            // The server already holds this character at this point. Losing the secret would lose
            // the character, so it is kept in memory for SAVE AGAIN.
            if (!Store.Save(identity, out var trouble)) { _pending = identity; Fail(OnlineFailure.KeyNotSaved, trouble); return; }
            _replacing = false;
            _identity = identity;
            BeginConnect();
            return;
        }
        // A failure with no message is ignored and leaves the form as it is.
        if (result.Error.Length == 0) return;
        switch (result.Status)
        {
            // Only a 400 whose message says TAKEN or NOT ALLOWED is added to the name cache. Any
            // other 400 falls through to default and only shows the message.
            case 400 when result.Error.Contains("TAKEN"):
                _verdicts[name] = (NameStatus.Taken, result.Error);
                _error = result.Error;
                return;
            case 400 when result.Error.Contains("NOT ALLOWED"):
                _verdicts[name] = (NameStatus.NotAllowed, result.Error);
                _error = result.Error;
                return;
            // 404 or 405 means this server offers no character creation.
            case 404 or 405:
                Fail(OnlineFailure.NoNewCharacters);
                return;
            default:
                _error = result.Error;
                return;
        }
    }

    // ------------------------------------------------------------------ carrying over / migrating

    /// <summary>The name of the character from before identities, as it was stored.</summary>
    internal string LegacyName => _legacyLogin?.Name ?? "";

    /// <summary>Whether two host names are the same place, ignoring case, surrounding spaces and
    /// a trailing slash.</summary>
    private static bool SameHost(string a, string b)
        => string.Equals(a.Trim().TrimEnd('/'), b.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Carries over a sign-in from before identities, if there is one for this host:
    /// quietly with its token, otherwise by asking for its password.</summary>
    private bool BeginCarryOver()
    {
        // Only a sign-in for the overriding host is carried over when BW_ONLINE_HOST is set.
        // Otherwise the server list is shown.
        var login = Legacy.LoadAny();
        if (login == null) return false;
        if (_override is { } host && !SameHost(login.Host, host)) return false;
        _legacyLogin = login;
        // The official host maps to the built-in official entry. Any other host becomes a single
        // entry with the UDP port taken from the environment.
        _chosen = SameHost(login.Host, ServerDirectory.Official.Host) ? ServerDirectory.Official : ServerDirectory.ForOverride(login.Host, OverrideUdp());
        _nameAccounts = AccountsFor(_chosen);
        // With no token, the only way to carry the character over is its password.
        if (!login.HasToken) { StartCarry(); return true; }
        // With a token, the upgrade runs as the first connecting stage, and PollBind picks up the
        // answer.
        Step = OnlineStep.Connecting;
        _migrating = true;
        _stage = OnlineStage.Upgrade;
        _connectCancel = new();
        _bind = _nameAccounts.BindAsync(login.Token, _connectCancel.Token);
        return true;
    }

    /// <summary>Asks for the old character's password.</summary>
    private void StartCarry()
    {
        Step = OnlineStep.Carry;
        _password = "";
        _error = "";
    }

    /// <summary>
    /// Called from the Upgrade stage. A faulted bind is turned into a "cannot reach" result, which
    /// Carried handles as an unreachable server.
    /// </summary>
    private void PollBind()
    {
        if (_bind is not { IsCompleted: true } task) return;
        var result = task.IsCompletedSuccessfully ? task.Result : IdentityResult.Fail("CANNOT REACH THE SERVER");
        _bind = null;
        Carried(result, fromPassword: false);
    }

    internal void SubmitCarry()
    {
        if (Step != OnlineStep.Carry || Working || _legacyLogin == null || _nameAccounts == null) return;
        if (_password.Length == 0) { _error = "TYPE YOUR PASSWORD"; return; }
        // The record is what ends asking for this password again, so trouble writing it is said
        // here, before the request.
        if (!Store.CanWrite(out var trouble)) { Fail(OnlineFailure.CannotSave, trouble); return; }
        // Any bind still running from the quiet upgrade is cancelled before the password request
        // replaces it.
        _connectCancel?.Cancel();
        _connectCancel = new();
        _error = "";
        // The typed password is copied out and the field cleared before sending, so it stays in
        // this object only as long as the request needs it.
        var password = _password;
        _password = "";
        _carry = _nameAccounts.BindWithPasswordAsync(_legacyLogin.Name, password, _connectCancel.Token);
    }

    /// <summary>
    /// fromPassword decides where trouble is shown. For a quiet upgrade it goes on the plate. For a
    /// typed password it goes on the form, so the player can type again.
    /// </summary>
    private void Carried(IdentityResult result, bool fromPassword)
    {
        if (result.Ok)
        {
            // The server's answer names the character, not what was typed.
            var server = _chosen!;
            // The trailing true marks this identity as carried over. It is saved before the old
            // sign-in is forgotten, so a failed save still leaves the old one to try again.
            var identity = new OnlineIdentity(result.Name, server.Id, server.Name, server.Host, server.UdpPort, result.Secret, DateTime.UtcNow, true);
            if (!Store.Save(identity, out var trouble)) { _pending = identity; Fail(OnlineFailure.KeyNotSaved, trouble); return; }
            // The older sign-in is removed only after the new key is on disk.
            Legacy.ForgetSignIn();
            _identity = identity;
            _migrating = false;
            BeginConnect();
            return;
        }
        switch (result.Status)
        {
            case 401 when !fromPassword:
                // The old token was not accepted: ask for the password instead.
                StartCarry();
                break;
            case 401: _error = "THAT IS NOT THE PASSWORD FOR " + LegacyName.ToUpperInvariant(); break;
            case 403: Fail(OnlineFailure.Banned, reason: result.Reason, until: result.Until); break;
            case 404 or 405 or 501:
                // Nothing to carry over: a quiet upgrade signs in with the old token as it is.
                if (!fromPassword) { _migrating = false; _identity = new OnlineIdentity(_legacyLogin!.Name, _chosen!.Id, _chosen.Name, _chosen.Host, _chosen.UdpPort, _legacyLogin.Token, DateTime.UtcNow, true); BeginConnect(); }
                else Fail(OnlineFailure.NoNewCharacters);
                break;
            case 429 or 503:
                // Busy: said on the form when the password was typed, otherwise on the plate.
                if (fromPassword) _error = result.Error;
                else Fail(OnlineFailure.Busy);
                break;
            default:
                if (fromPassword) _error = result.Error.Length > 0 ? result.Error : "CANNOT REACH THE SERVER";
                else Fail(OnlineFailure.Unreachable);
                break;
        }
    }

    /// <summary>
    /// This polls the password request. A faulted request becomes "cannot reach", which is shown on
    /// the form.
    /// </summary>
    private void UpdateCarry()
    {
        if (_carry is not { IsCompleted: true } task) return;
        var result = task.IsCompletedSuccessfully ? task.Result : IdentityResult.Fail("CANNOT REACH THE SERVER");
        _carry = null;
        // A failure with no message, such as one cleared by BackOut, leaves the form as it is.
        if (result.Error.Length == 0 && !result.Ok) return;
        Carried(result, fromPassword: true);
    }

    // ------------------------------------------------------------------ signing in

    /// <summary>Which step the connection is at, as the screen draws it.</summary>
    internal OnlineStage Stage => _stage;
    internal ServerStatus Status => _status;

    /// <summary>The ordinary sign-in: the server's status, then the version, then a ticket, then
    /// the session the play screen starts from it.</summary>
    private void BeginConnect()
    {
        var identity = _identity!;
        _chosen = ServerOf(identity);
        _accounts = AccountsFor(_chosen);
        _status = ServerStatus.Checking;
        _error = "";
        _failure = OnlineFailure.None;
        Step = OnlineStep.Connecting;
        _stage = OnlineStage.Reach;
        _dwell = 0;
        _waitingForSession = 0;
        // Any request from an earlier attempt is cancelled, so a stale answer cannot move the
        // stages forward.
        _connectCancel?.Cancel();
        _connectCancel = new();
        _reach = _accounts.StatusAsync(_connectCancel.Token);
    }

    /// <summary>
    /// This runs once per frame. Each stage does nothing until its task has finished, then moves on
    /// one stage at a time: Upgrade, Reach, Version, SignIn, Character.
    /// </summary>
    private void UpdateConnecting(float dt)
    {
        switch (_stage)
        {
            case OnlineStage.Upgrade:
                PollBind();
                break;
            case OnlineStage.Reach:
                if (_reach is not { IsCompleted: true } reach) break;
                _reach = null;
                // A faulted or cancelled status request counts as offline.
                var status = reach.IsCompletedSuccessfully ? reach.Result : ServerStatus.Offline;
                if (status.State == ServerState.Offline)
                {
                    Fail(OnlineFailure.Unreachable);
                    break;
                }
                // Against compares the server's version with this game. If they differ, State
                // becomes UpdateRequired, which the Version stage checks.
                _status = status.Against(MyRelease, MyProtocol);
                _dwell = StageDwell;
                _stage = OnlineStage.Version;
                break;
            case OnlineStage.Version:
                // A deliberate beat, so this step is on screen long enough to be read.
                _dwell -= dt;
                if (_dwell > 0) break;
                if (_status.State == ServerState.UpdateRequired)
                {
                    Fail(VersionFailure(_status, MyRelease, UpdateOffered));
                    break;
                }
                _stage = OnlineStage.SignIn;
                // _connectCancel can be null after a Fail, so a new source is made here instead of
                // passing a null token.
                _signIn = _accounts!.SignInAsync(_identity!.Secret, (_connectCancel ??= new()).Token);
                break;
            case OnlineStage.SignIn:
                if (_signIn is not { IsCompleted: true } signIn) break;
                _signIn = null;
                TicketCame(signIn.IsCompletedSuccessfully ? signIn.Result
                    : new TicketResult(0, "", "CANNOT REACH THE SERVER"));
                break;
            case OnlineStage.Character:
                // The play screen reports the session through Observe. If none arrives within 6
                // seconds of the ticket, it counts as a failure.
                if (_session == null)
                {
                    _waitingForSession += dt;
                    if (_waitingForSession > 6) Fail(OnlineFailure.Generic, said: "THE CONNECTION COULD NOT BE STARTED");
                }
                break;
        }
    }

    /// <summary>
    /// A ticket is handed on through SignedIn, and the screen waits at Character until Observe
    /// reports the world or a failure.
    /// </summary>
    private void TicketCame(TicketResult ticket)
    {
        if (ticket.Ok)
        {
            _stage = OnlineStage.Character;
            _waitingForSession = 0;
            var identity = _identity!;
            // The handoff carries the accounts client along with the ticket, so the session uses
            // the same host and port that were signed in to.
            SignedIn?.Invoke(new OnlineSignIn(_accounts!.UdpHost, _accounts.UdpPort, identity.Secret, identity.Name),
                new OnlineHandoff(_accounts, ticket));
            return;
        }
        switch (ticket.Status)
        {
            case 401:
                // The account no longer matches the identity on this computer.
                Fail(OnlineFailure.UnknownAccount);
                break;
            case 403:
                Fail(OnlineFailure.Banned, reason: ticket.Reason, until: ticket.Until);
                break;
            case 429 or 503:
                Fail(OnlineFailure.Busy);
                break;
            default:
                Fail(OnlineFailure.Unreachable);
                break;
        }
    }
    private PlateButton RetryButton(bool primary = true, string label = "RETRY") =>
        new(label, RetryNow, Widgets.Good, primary);
    private PlateButton BackButton(bool primary = false) =>
        new("BACK", Leave, null, primary);

    /// <summary>The buttons the current failure offers, in reading order.</summary>
    internal List<PlateButton> PlateButtons()
    {
        // The first button marked primary is what Enter triggers.
        switch (_failure)
        {
            case OnlineFailure.UpdateNeeded:
                return new() { new("UPDATE NOW", UpdateNow, Widgets.Good, true), BackButton() };
            case OnlineFailure.UpdateOnWebsite:
            case OnlineFailure.NotARelease:
            case OnlineFailure.Banned:
            case OnlineFailure.NoNewCharacters:
                return new() { BackButton(true) };
            case OnlineFailure.UnknownAccount:
                return new() { new("CREATE A NEW ONE ON THIS SAME SERVER", CreateAgain, Widgets.Good, true), RetryButton(false), BackButton() };
            case OnlineFailure.IdentityUnreadable:
                return new() { RetryButton(true, "READ IT AGAIN"), BackButton() };
            case OnlineFailure.KeyNotSaved:
                // Leaving here throws the unsaved character away, which is why it is shown as the
                // danger button.
                return new() { new("SAVE AGAIN", SaveAgain, Widgets.Good, true), new("LEAVE AND LOSE THE CHARACTER", Leave, Widgets.Danger) };
            default:
                return new() { RetryButton(true), BackButton() };
        }
    }

    /// <summary>Try again, the same way - what most failures here offer first.</summary>
    internal void RetryNow()
    {
        // A session built moments ago is not what the retry is for.
        if (_session != null) { _session = null; SessionDiscarded?.Invoke(); }
        // This is a failed save of the server choice, with nothing created yet, so the choice is
        // tried again instead of restarting the screen.
        if (_failure == OnlineFailure.CannotSave && _chosen != null && _identity == null && _pending == null && _cards.Count > 0)
        {
            // The choice never reached disk, so nothing was created either - try saving the choice
            // again rather than starting over.
            ConfirmServer();
            return;
        }
        // Any other retry starts the whole flow again from whatever is stored.
        Open();
    }

    /// <summary>Asks for the newer game.</summary>
    private void UpdateNow() => UpdateRequested?.Invoke();

    /// <summary>
    /// Starts a new name on the same server, with the old name filled in. _replacing makes the save
    /// archive the old identity.
    /// </summary>
    private void CreateAgain()
    {
        if (_session != null) { _session = null; SessionDiscarded?.Invoke(); }
        if (_identity == null) { Open(); return; }
        _chosen = ServerOf(_identity);
        _nameAccounts = AccountsFor(_chosen);
        _replacing = true;
        if (!Store.CanWrite(out var trouble)) { Fail(OnlineFailure.CannotSave, trouble); return; }
        BeginName(prefill: _identity.Name);
    }

    /// <summary>
    /// Tries again to save the character held in memory. Without one, the flow starts again from
    /// the start.
    /// </summary>
    private void SaveAgain()
    {
        if (_pending is not { } pending) { Open(); return; }
        if (Store.Save(pending, out var trouble))
        {
            _identity = pending;
            _pending = null;
            _replacing = false;
            BeginConnect();
            return;
        }
        Fail(OnlineFailure.KeyNotSaved, trouble);
    }

    /// <summary>
    /// The clock runs even while hidden, so the caret and the dots keep their timing.
    /// </summary>
    public void Update(float dt)
    {
        _clock += dt;
        if (!Showing) return;
        switch (Step)
        {
            case OnlineStep.Servers: UpdateServers(dt); break;
            case OnlineStep.Confirm: UpdateConfirm(dt); break;
            case OnlineStep.Name: UpdateName(dt); break;
            case OnlineStep.Carry: UpdateCarry(); break;
            case OnlineStep.Connecting: UpdateConnecting(dt); break;
        }
    }

    /// <summary>
    /// The directory answer is merged with the built-in list, so the fetch can add servers to the
    /// list shown. A failed or empty fetch leaves the built-in list as it is.
    /// </summary>
    private void UpdateServers(float dt)
    {
        if (_directoryTask is { IsCompleted: true } directory)
        {
            _directoryTask = null;
            if (directory.IsCompletedSuccessfully && directory.Result is { } entries)
                SetServers(Belnozo.Online.ServerDirectory.Merge(Belnozo.Online.ServerDirectory.BuiltIn, entries));
        }
        foreach (var card in _cards)
        {
            if (card.Task is { IsCompleted: true } task)
            {
                // A faulted request counts as offline. Each answer is compared with this game's
                // version before it is shown.
                card.Status = (task.IsCompletedSuccessfully ? task.Result : ServerStatus.Offline).Against(MyRelease, MyProtocol);
                card.Task = null;
                card.Age = 0;
            }
            card.Age += dt;
            // Each server is asked again now and then, never the whole time the list is open.
            var wait = card.Status.State == ServerState.Online ? ServerCheckOnlineSeconds : ServerCheckDeadSeconds;
            if (card.Task == null && card.Status.State != ServerState.Checking && card.Age >= wait)
                AskStatus(card);
        }
    }
}
