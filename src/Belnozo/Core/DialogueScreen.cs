/*
 * Runs a villager's conversation window. On each draw it rebuilds the current page's speech and
 * answers from the villager, the player and host-supplied callbacks, lays them out against a fixed
 * bottom edge, and draws the answers as clickable rows. Update types the speech out at a fixed
 * pace and plays a babble note as the typing passes each note. Picking an answer either turns to
 * another page (greeting, lessons, employment or receipt) or raises an event for the host. Replies
 * come back through Said, which can turn to the receipt page. Open must come before Update or Draw
 * do anything, and a confirmation box can sit over the answers and make them inert until it is
 * dismissed.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The window a villager talks in: their words typed out with a babbling voice, and the
/// answers the player can give beneath them.
/// </summary>
[SuppressMessage("Maintainability", "CA1506",
    Justification = "This is the villager's whole state machine written out in one place. Each page "
        + "is small; the branching is between them, and splitting it by page would bury exactly "
        + "what a reader needs to see - which pages exist, and what each one is allowed to reach.")]
public sealed class DialogueScreen
{
    private readonly Rendering.Widgets _w;
    /// <summary>
    /// Null while no conversation is open; Update, Draw, SayItAll and StillSpeaking all do nothing
    /// or report false in that case.
    /// </summary>
    private Villager? _villager;
    private Player? _player;

    /// <summary>
    /// Panel geometry in screen pixels: the panel spans x 120 to 940, its bottom edge stays at 980,
    /// and its height stays between 460 and 940 (foot minus ceiling).
    /// </summary>
    internal const float PanelX = 120f;
    internal const float PanelW = 820f;
    internal const float PanelFoot = 980f;
    internal const float PanelLeast = 460f;
    internal const float PanelCeiling = 40f;

    private const float Pad = 24f;

    /// <summary>
    /// Content sits one Pad inside the panel on each side: 120 + 24 = 144, and 820 - 2 × 24 = 772.
    /// </summary>
    internal const float ContentX = 144f;
    internal const float ContentW = 772f;

    /// <summary>
    /// Offsets from the panel top for the name row, its accent bar beside the name, and the
    /// subtitle beneath.
    /// </summary>
    private const float NameDrop = 24f;
    private const float BarW = 4f;
    private const float BarH = 36f;
    private const float SubDrop = 54f;

    /// <summary>Their words begin here.</summary>
    private const float SpeechDrop = 104f;

    /// <summary>One row of their words.</summary>
    internal const float SpeechPitch = 26f;

    /// <summary>The speech is always given at least this many rows.</summary>
    internal const int SpeechRoom = 6;

    /// <summary>No more speech rows than this are ever shown.</summary>
    internal const int SpeechMost = 12;

    /// <summary>An answer's height, and the gap between two.</summary>
    internal const float OptionH = 32f;
    internal const float OptionGap = 4f;
    internal const float OptionPitch = OptionH + OptionGap;

    /// <summary>Between their words and their first answer.</summary>
    private const float SpeechToChoices = 4f;

    /// <summary>How far above the window's foot the hint sits.</summary>
    internal const float HintRise = 48f;

    /// <summary>Between the last answer and the hint.</summary>
    internal const float ChoicesToHint = 16f;

    /// <summary>The little arrow before each current answer.</summary>
    private const float ChevronX = 156f;
    private const float ChevronSize = 12f;

    /// <summary>Where a current answer's label begins.</summary>
    internal const float SayLabelX = 178f;

    /// <summary>Where a price ends at the window's right-hand side.</summary>
    internal const float PriceRight = 904f;

    /// <summary>
    /// Speech wraps by character count, not by measured width, so one speech row holds at most this
    /// many characters.
    /// </summary>
    private const int SpeechColumns = 64;

    /// <summary>Between two lines of one answer.</summary>
    internal const float ChoiceLinePitch = 22f;

    internal const string StartsQuestTag = "[STARTS QUEST]";

    /// <summary>The room a thumbnail takes before the wording.</summary>
    internal const float PortraitRow = 72f;

    /// <summary>A thumbnail of what an answer builds - see <see cref="Choice.Portrait"/>.</summary>
    internal const float PortraitSize = 64f;

    internal const float PortraitIndent = PortraitRow;

    /// <summary>
    /// Page state: _kind is the training kind the lessons page lists, _said is the reply that
    /// replaces the greeting lines, _answered marks a reply that arrived while on the greeting
    /// page, and _deedAsked with _deedAskedFor track an outstanding deed request and how long it
    /// has waited.
    /// </summary>
    private Page _page;
    private TrainingKind _kind;
    private string _said = "";
    private bool _answered;
    private bool _deedAsked;
    private float _deedAskedFor;

    /// <summary>How long, in seconds, a deed request waits for its answer.</summary>
    internal const float DeedAnswerPatience = 20f;

    /// <summary>
    /// Index of the first scrolled answer. OnScroll may push it out of range; DrawChoices clamps it
    /// on every pass.
    /// </summary>
    private int _scroll;

    /// <summary>How many plans a page holds before the rest go to another page.</summary>
    internal const int PlansPerPage = 6;

    /// <summary>
    /// Labels of the two paging answers on a long plans list.
    /// </summary>
    internal const string MorePlansLine = "MORE PLANS";
    internal const string EarlierPlansLine = "EARLIER PLANS";

    /// <summary>
    /// Zero-based page of the plans list. AskAbout resets it, TurnPlans steps it, and Lessons
    /// clamps its upper end whenever it builds the page.
    /// </summary>
    private int _plansPage;
    /// <summary>
    /// Read once per Open from SpeaksToTheMayor. When set, the greeting uses the type's mayor lines
    /// if it has any.
    /// </summary>
    private bool _toTheMayor;

    // How much of the speech has been typed out so far, in characters.
    private float _spoken;
    /// <summary>
    /// Babble cache: _tune holds the notes built for the text in _tuneOf, and _sung counts how many
    /// notes have already been passed, so each note sounds at most once.
    /// </summary>
    private List<Babble.Note> _tune = [];
    private string? _tuneOf;
    private int _sung;

    /// <summary>How many characters of speech to reveal each second.</summary>
    internal const float Pace = 42f;

    /// <summary>How loud the babble is, in total.</summary>
    internal const float Loudness = 0.41f;

    /// <summary>
    /// Volume of the single hum played by Greet.
    /// </summary>
    internal const float HumLoudness = 0.25f;

    /// <summary>
    /// The only answer on the receipt page; choosing it closes the window.
    /// </summary>
    internal const string ReceiptLine = "TAKE THE DEED AND GO";

    /// <summary>
    /// Every answer drawn in the last DrawChoices pass, with its top y. The list is cleared and
    /// rebuilt on each pass.
    /// </summary>
    private readonly List<(Choice Choice, float Y)> _drawn = [];

    /// <summary>The villager whose story is being confirmed, while it is asked.</summary>
    private Villager? _asking;
    /// <summary>
    /// The confirmation wording shown in the box while _asking is set.
    /// </summary>
    private string _askingText = "";

    /// <summary>Answers are drawn but not clickable while the confirmation is up.</summary>
    private bool _inert;

    /// <summary>
    /// Confirmation box text: the font scale, the first line's offset from the box top, and the
    /// spacing between lines.
    /// </summary>
    private const int AskScale = 2;
    private const float AskTextY = 64f;
    private const float AskLinePitch = 22f;

    public DialogueScreen(Rendering.Widgets widgets)
    {
        _w = widgets;
    }

    /// <summary>
    /// The window's size with its current words: the speech above, the answers below it, and the
    /// hint at the bottom. <paramref name="wrapped"/> is the extra height the answers' wrapped
    /// lines and thumbnails need beyond one row each.
    /// </summary>
    internal static Layout Arrange(int speechLines, int choices, float wrapped = 0f)
    {
        // Speech always reserves 6 to 12 rows. Example with 3 speech lines, 4 answers and no extra
        // height: speech = 104 + 6 × 26 + 4 = 264, hint = 48 + 16 = 64, and tallest = 980 - 40 =
        // 940.
        var speechRows = Math.Clamp(speechLines, SpeechRoom, SpeechMost);
        var speech = SpeechDrop + speechRows * SpeechPitch + SpeechToChoices;
        var hint = HintRise + ChoicesToHint;
        var tallest = PanelFoot - PanelCeiling;

        // Adding OptionGap cancels the missing gap after the last row, because n rows take n × 36
        // - 4 pixels. In the example, floor((940 - 264 - 64 + 4) / 36) = 17 rows fit, so all 4
        // answers show. At least 2 rows are always allowed.
        var rows = (int)MathF.Floor((tallest - speech - hint - wrapped + OptionGap) / OptionPitch);
        var shown = Math.Clamp(choices, 0, Math.Max(2, rows));

        // Continuing the example: 264 + 4 × 36 - 4 + 64 = 468, which lies within 460..940. That
        // puts the top at 512, the speech at 616 and the answers at 776; the last answer ends at
        // 916, 16 above the hint at 932. With 2 answers the height of 396 is raised to 460.
        var panelHeight = Math.Clamp(
            speech + shown * OptionPitch - OptionGap + wrapped + hint,
            PanelLeast,
            tallest);

        // The foot is always there, and the window grows upwards into the sky above the world.
        var top = PanelFoot - panelHeight;
        return new Layout(
            Top: top,
            SpeechY: top + SpeechDrop,
            ChoicesY: top + speech,
            Rows: shown,
            HintY: PanelFoot - HintRise);
    }

    /// <summary>One answer's height: its text lines, or a thumbnail, whichever is taller.</summary>
    internal static float HeightOf(Choice choice) =>
        MathF.Max(TextHeightOf(choice), choice.Portrait.Length > 0 ? PortraitRow : 0f);

    /// <summary>
    /// Each wrapped line after the first adds 22 to the 32-pixel base, so three lines give 32 + 2 ×
    /// 22 = 76.
    /// </summary>
    private static float TextHeightOf(Choice choice) =>
        OptionH + (WrapOf(choice).Lines.Count - 1) * ChoiceLinePitch;

    /// <summary>Where an answer's wording must end, clear of its price and coin.</summary>
    internal static float LabelEndOf(Choice choice)
    {
        // Without a price, the wording may run all the way to 904.
        if (choice.Price.Length == 0)
        {
            return PriceRight;
        }

        // Leaves room for the price at scale 2, a 22-pixel coin icon when one is drawn, and a
        // 16-pixel gap. A 60-pixel price with a coin ends the wording at 904 - 60 - 22 - 16 = 806.
        var end = PriceRight - BitmapFont.Measure(choice.Price, 2);
        if (choice.Coin)
        {
            end -= 22f;
        }

        return end - 16f;
    }

    /// <summary>
    /// An answer's wording broken into lines that fit before its price, with the line its tag
    /// goes on (-1 for none) and how far into that line the tag starts.
    /// </summary>
    internal static (List<string> Lines, int TagLine, float TagX) WrapOf(Choice choice)
    {
        // A faded answer prints its reason at scale 1 after the last line, 12 pixels on, so the
        // reason's width plus that gap must also fit on the line.
        var reason = choice.Faded && choice.Reason.Length > 0
            ? BitmapFont.Measure(choice.Reason, 1) + ChevronSize
            : 0f;
        var room = LabelEndOf(choice) - LabelXOf(choice);

        var lines = new List<string>();
        var line = "";
        // Greedy wrap by measured width at scale 2: each word joins the current line unless the
        // line would pass room. A word wider than room still gets a line of its own and is never
        // split.
        foreach (var word in choice.Label.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var tried = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && BitmapFont.Measure(tried, 2) > room)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = tried;
            }
        }

        // The last line is always added, so even an empty label yields one entry and lines[^1]
        // below is valid.
        lines.Add(line);

        // When the reason will not fit after the last line, an empty line is appended. Line then
        // prints the reason at the start of that empty row, and HeightOf counts the extra row.
        if (reason > 0f && BitmapFont.Measure(lines[^1], 2) + reason > room && lines.Count > 0 && lines[^1].Length > 0)
        {
            lines.Add("");
        }

        if (choice.Tag.Length == 0)
        {
            return (lines, -1, 0f);
        }

        var tagWidth = BitmapFont.Measure(choice.Tag, 2);
        var lastWidth = BitmapFont.Measure(lines[^1], 2);
        // The tag goes on the last line, 12 pixels after the wording, when it fits; on an empty
        // last line it starts at 0. Otherwise a new empty line is added for the tag, which makes
        // the answer one line pitch taller.
        if (lastWidth + ChevronSize + tagWidth <= room)
        {
            return (lines, lines.Count - 1, lines[^1].Length > 0 ? lastWidth + ChevronSize : 0f);
        }

        lines.Add("");
        return (lines, lines.Count - 1, 0f);
    }

    /// <summary>Where each answer's wording begins; a thumbnail pushes it right.</summary>
    internal static float LabelXOf(Choice choice) =>
        SayLabelX + (choice.Portrait.Length > 0 ? PortraitRow : 0f);

    /// <summary>
    /// Ceiling division with at least one page: 0 plans give 1 page, 6 give 1, 7 give 2 and 14 give
    /// 3.
    /// </summary>
    internal static int PlanPages(int plans) => Math.Max(1, (plans + PlansPerPage - 1) / PlansPerPage);

    /// <summary>Raised when the player walks away.</summary>
    public event Action? CloseRequested;

    public event Action<Villager>? TradeRequested;

    /// <summary>The village tier a villager teaches at, or null where they cannot teach.</summary>
    public Func<Villager, int>? RingOf { get; set; }

    /// <summary>
    /// Read once when a conversation opens, not on every draw.
    /// </summary>
    public Func<Villager, bool>? SpeaksToTheMayor { get; set; }

    public event Action<Villager>? TravelRequested;

    public event Action<Villager>? WorkRequested;

    public event Action<Villager>? DeedRequested;

    public event Action<Villager>? OwedRequested;

    public Func<Villager, LandCounter>? LandOf { get; set; }

    public event Action<Villager>? VaultRequested;

    public event Action<Villager>? RowRequested;

    public event Action<Villager>? ChestShopRequested;

    public Func<Villager, BankCounter>? BankOf { get; set; }

    public Func<Villager, (bool Forge, bool Tiller)>? OffersWork { get; set; }

    public event Action<Villager>? EmploymentRequested;

    public Func<Villager, bool>? OffersEmployment { get; set; }

    /// <summary>
    /// The wording of the story answer. Null or empty leaves the story answer off the greeting
    /// page.
    /// </summary>
    public Func<Villager, string?>? StoryOffer { get; set; }

    public Func<Villager, bool>? StoryStartsQuest { get; set; }

    public Func<Villager, Quest?>? StoryQuestOf { get; set; }

    public Func<int>? CaptainLevel { get; set; }

    /// <summary>
    /// Non-empty text puts up the confirmation box, and StoryChosen is raised only after CONTINUE
    /// is pressed.
    /// </summary>
    public Func<Villager, string?>? StoryConfirm { get; set; }

    public event Action<Villager>? StoryChosen;

    public Func<Villager, string?>? EmploymentOffer { get; set; }

    /// <summary>Asked before a lesson is taught locally; true when the server takes it over.</summary>
    public Func<Villager, TrainingOffer, bool>? AskTheServer { get; set; }

    /// <summary>
    /// Starts on the greeting page with no reply, and Turn restarts the typing. The lessons kind
    /// and plans page left from earlier are not cleared here, but AskAbout sets both before the
    /// lessons page can appear.
    /// </summary>
    public void Open(Villager villager, Player player)
    {
        _villager = villager;
        _player = player;
        // Drops any confirmation box left over from an earlier conversation.
        _asking = null;
        _toTheMayor = SpeaksToTheMayor?.Invoke(villager) ?? false;
        Turn(Page.Greeting, "");
    }

    /// <summary>
    /// Advances the typing by Pace characters a second and plays one babble note whenever the typed
    /// count passes notes. A deed request older than 20 seconds is also dropped, so the buy answer
    /// works again.
    /// </summary>
    public void Update(float dt)
    {
        var villager = _villager;
        if (villager == null)
        {
            return;
        }

        // The wait only adds up while a request is pending, because && skips the addition
        // otherwise.
        if (_deedAsked && (_deedAskedFor += dt) >= DeedAnswerPatience)
        {
            _deedAsked = false;
        }

        var wrapped = Wrapped(villager);
        var text = string.Concat(wrapped);
        // Once the text is fully typed nothing more plays. This also covers text revealed by
        // SayItAll.
        if (_spoken >= text.Length)
        {
            return;
        }

        // At 42 characters a second, a 60 Hz frame adds 0.7, so a 126-character speech takes 3
        // seconds.
        _spoken = MathF.Min(text.Length, _spoken + dt * Pace);

        // The tune is rebuilt only when the text itself changes. Its seed is the villager hash, so
        // the same villager saying the same words always gets the same tune.
        if (!string.Equals(text, _tuneOf, StringComparison.Ordinal))
        {
            _tune = Babble.Tune(wrapped, Hash(villager.Name, villager.Village));
            _tuneOf = text;
        }

        var sung = _sung;
        // Counts every note whose position is now behind the typed count. When one long frame
        // passes several notes, only the last of them is played.
        while (sung < _tune.Count && _tune[sung].At < (int)_spoken)
        {
            sung++;
        }

        if (sung == _sung)
        {
            return;
        }

        _sung = sung;
        var note = _tune[sung - 1];
        Sfx.Play(
            Babble.Sound(note.Vowel, villager.Gender),
            Loudness * note.Weight,
            Babble.Pitch(Voice(villager), note.Step, villager.Gender));
    }

    public static void Greet(Villager villager)
    {
        Sfx.Play(
            Babble.Sound("hum", villager.Gender),
            HumLoudness,
            Babble.Pitch(Voice(villager), 0, villager.Gender));
    }

    /// <summary>
    /// A pitch factor from the name and village hash: the remainder mod 1000 maps into 1 to
    /// 1.41958. A remainder of 500 gives 1 + 0.5 × 0.42 = 1.21.
    /// </summary>
    public static float Voice(Villager villager) =>
        1f + Hash(villager.Name, villager.Village) % 1000u / 1000f * 0.42f;

    /// <summary>
    /// Typing starts again from nothing. Clearing _tuneOf makes Update rebuild the tune for the new
    /// text.
    /// </summary>
    private void Restart()
    {
        _spoken = 0f;
        _sung = 0;
        _tuneOf = null;
    }

    /// <summary>
    /// The wrapped rows joined together. Row breaks add no characters, so the typed count indexes
    /// this string directly.
    /// </summary>
    private string Spoken(Villager villager) => string.Concat(Wrapped(villager));

    /// <summary>True while the line is being typed out.</summary>
    public bool StillSpeaking
    {
        get
        {
            var villager = _villager;
            return villager != null && _spoken < Spoken(villager).Length;
        }
    }

    /// <summary>Reveal the whole speech at once, without playing the rest of the babble.</summary>
    public void SayItAll()
    {
        var villager = _villager;
        if (villager == null)
        {
            return;
        }

        _spoken = Spoken(villager).Length;
        // Setting _sung past any tune's length means none of the skipped notes play.
        _sung = int.MaxValue;
    }

    /// <summary>
    /// Unlike Open, this clears every conversation field, including the cached tune and the pending
    /// deed request.
    /// </summary>
    public void Reset()
    {
        _villager = null;
        _player = null;
        _asking = null;
        _page = Page.Greeting;
        _said = "";
        _answered = false;
        _deedAsked = false;
        _scroll = 0;
        _spoken = 0f;
        _sung = 0;
        _tune = [];
        _tuneOf = null;
    }

    /// <summary>Goes back one step; false when there is nothing to go back to and the window should close.</summary>
    public bool BackOut()
    {
        // Steps back in order: the confirmation box first, then any page other than greeting and
        // receipt. Greeting and receipt report false, so the window closes.
        if (_asking != null)
        {
            _asking = null;
            return true;
        }

        if (_page == Page.Receipt)
        {
            return false;
        }

        if (_villager == null || _page == Page.Greeting)
        {
            return false;
        }

        Turn(Page.Greeting, "");
        return true;
    }

    public void OnScroll(float wheel)
    {
        if (wheel != 0f)
        {
            // Each wheel notch moves one answer, and positive values move toward the top. The
            // value is clamped only when DrawChoices next runs.
            _scroll -= Math.Sign(wheel);
        }
    }

    public Villager? Speaking => _villager;

    /// <summary>
    /// Rebuilds the speech, answers and layout from the current state on every call. It then draws
    /// a dimmed backdrop, the panel, the name header, the coin purse where it applies, the typed
    /// speech, the answers, the hint, and the confirmation box on top.
    /// </summary>
    public void Draw(int width, int height)
    {
        var villager = _villager;
        if (villager == null)
        {
            return;
        }

        var wrapped = Wrapped(villager);
        var choices = Choices(villager);
        // The extra height passed in is summed over all answers, including any scrolled out of
        // view.
        var layout = Arrange(wrapped.Count, choices.Count, choices.Sum(c => HeightOf(c) - OptionH));
        LaidOutForChecks = layout;

        _w.Ui.Rect(0f, 0f, width, height, Widgets.Fade(Widgets.Shade, 0.55f));
        _w.Frame(PanelX, layout.Top, PanelW, PanelFoot - layout.Top, null);

        var nameY = layout.Top + NameDrop;
        _w.Ui.Rect(ContentX, nameY, BarW, BarH, Speech);
        var nameX = 160f;
        _w.Label(nameX, nameY, 3, villager.Name.ToUpperInvariant(), Speech);

        var display = villager.Type?.Display ?? "";
        var sub = display.Length > 0
            ? display.ToUpperInvariant() + " - " + villager.Village.ToUpperInvariant()
            : villager.Village.ToUpperInvariant();
        // The teaching tier appears in the subtitle only on the lessons page.
        if (_page == Page.Lessons && RingOf?.Invoke(villager) is int ring)
        {
            sub += $" - VILLAGE TIER {ring}";
        }

        _w.Label(nameX, layout.Top + SubDrop, 1, sub, Widgets.Dim);

        // && binds tighter than ||, so the purse shows on every lessons page, and on the greeting
        // page only for land sellers and tellers.
        if (_page == Page.Lessons
            || _page == Page.Greeting && (SellsLand(villager) || StorageRules.IsTeller(villager.TypeId)))
        {
            if (_player is { } player)
            {
                Purse(nameY, player);
            }
        }

        if (_page == Page.Receipt && _player is { } buyer)
        {
            Purse(nameY, buyer);
        }

        DrawSpeech(layout, wrapped);

        // While the confirmation box is up, the answers are drawn without hover or hot regions.
        // The flag is cleared straight after, so later drawing is unaffected.
        _inert = _asking != null;
        DrawChoices(layout, choices);
        _inert = false;

        // The hint matches BackOut: ESC closes the window on the greeting and receipt pages and
        // goes back elsewhere.
        var leaves = _page is Page.Greeting or Page.Receipt;
        _w.Label(
            ContentX,
            layout.HintY,
            1,
            leaves ? "SPACE SKIPS THE TYPING - ESC LEAVES" : "SPACE SKIPS THE TYPING - ESC GOES BACK",
            Widgets.Dim);

        if (_asking is { } asked)
        {
            DrawAsk(width, height, asked);
        }
    }

    /// <summary>
    /// True only for a seller type whose land callback exists and reports a deed for sale.
    /// </summary>
    private bool SellsLand(Villager villager) =>
        LandDeeds.SoldBy(villager.TypeId) && LandOf?.Invoke(villager) is { Sells: true };

    private void Purse(float nameY, Player player)
    {
        // Coins are shown with group separators and right-aligned to the content edge at 916, with
        // the coin icon 22 pixels left of the number.
        var coins = player.Coins.ToString("N0");
        var x = ContentX + ContentW - BitmapFont.Measure(coins, 2);
        Icons.Draw(_w.Ui, Icon.Coin, x - 22f, nameY + 3f, 16f, Widgets.WarnText, null);
        _w.Label(x, nameY + 4f, 2, coins, Widgets.WarnText);
    }

    private void DrawSpeech(Layout layout, List<string> wrapped)
    {
        // left starts as the typed character count and is spent row by row, and each row shows as
        // much as remains. With 70 typed over rows of 64 and 30 characters, the first row shows
        // all 64 and the second shows 6.
        var left = (int)_spoken;
        var caretX = ContentX;
        var caretY = layout.SpeechY;

        for (var i = 0; i < wrapped.Count; i++)
        {
            var line = wrapped[i];
            var shown = Math.Clamp(left, 0, line.Length);
            left -= line.Length;
            // Rows not yet reached are skipped, so the caret stays after the last drawn text. With
            // nothing typed, it sits at the start of the first row.
            if (shown == 0)
            {
                continue;
            }

            var text = line[..shown];
            var y = layout.SpeechY + i * SpeechPitch;
            _w.Label(ContentX, y, 2, text, Speech);
            // Wrap keeps a trailing space on each row, so it is trimmed here to put the caret
            // right after the last visible glyph.
            caretX = ContentX + BitmapFont.Measure(text.TrimEnd(), 2);
            caretY = y;
        }

        _w.Ui.Rect(caretX, caretY, 10f, 14f, Speech);
    }

    private List<string> Wrapped(Villager villager)
    {
        var wrapped = new List<string>();
        foreach (var line in Lines(villager))
        {
            Wrap(line, SpeechColumns, wrapped);
        }

        // Speech beyond 12 rows is cut, which matches the most rows Arrange reserves for speech.
        if (wrapped.Count > SpeechMost)
        {
            wrapped.RemoveRange(SpeechMost, wrapped.Count - SpeechMost);
        }

        return wrapped;
    }

    private List<Choice> Choices(Villager villager) => _page switch
    {
        Page.Employment => Employment(villager),
        Page.Lessons => Lessons(villager),
        Page.Receipt => Receipt(),
        _ => Greeting(villager),
    };

    /// <summary>
    /// Answers come in a fixed order: trade, one per training kind, passage, deed and debt, vault
    /// and storage rows, chests, employment, the story, and walking away. Walking away stays last
    /// so DrawChoices can pin it.
    /// </summary>
    private List<Choice> Greeting(Villager villager)
    {
        var choices = new List<Choice>();

        if (villager.Trades)
        {
            choices.Add(new Choice("SEE WHAT THEY HAVE", Widgets.White, () => TradeRequested?.Invoke(villager)));
        }

        var player = _player;
        // Training answers need a player and the RingOf callback, and are left out for a drafter
        // whose land is all sold.
        if (player != null && RingOf != null && !DraftingShut(villager))
        {
            foreach (var kind in new[] { TrainingKind.Forge, TrainingKind.Gear, TrainingKind.Plan })
            {
                var offers = Trainings.TaughtBy(villager.TypeId).Where(o => o.Kind == kind).ToList();
                if (offers.Count == 0)
                {
                    continue;
                }

                var label = AskLabel(villager.TypeId, kind);
                // The answer is live while any offer of this kind is still unknown. Once all are
                // known it stays listed, faded, with a reason.
                if (offers.Any(offer => !player.KnowsTraining(offer.Id)))
                {
                    choices.Add(new Choice(label, Widgets.White, () => AskAbout(villager, kind)));
                }
                else
                {
                    choices.Add(new Choice(label, Widgets.Dim, null)
                    {
                        Faded = true,
                        Reason = kind == TrainingKind.Plan ? "YOU HOLD EVERY PLAN" : "NOTHING LEFT TO TEACH YOU",
                    });
                }
            }
        }

        if (TravelKeeper.IsPilot(villager))
        {
            choices.Add(new Choice("ASK FOR PASSAGE", Widgets.White, () => TravelRequested?.Invoke(villager)));
        }

        if (LandDeeds.SoldBy(villager.TypeId) && LandOf?.Invoke(villager) is { } land)
        {
            if (land.Sells && _player is { } buyer)
            {
                // The price shows green when the player can afford it and red otherwise, and the
                // form of address comes from the land's Sir flag.
                choices.Add(new Choice(LandDeeds.BuyLine(land.Sir), Widgets.White, () => AskForTheDeed(villager))
                {
                    Price = land.Price.ToString("N0"),
                    Coin = true,
                    PriceColour = buyer.Coins >= land.Price ? Widgets.GoodText : Widgets.DangerText,
                });
            }

            if (land.Owed)
            {
                choices.Add(new Choice("COLLECT WHAT YOU ARE OWED", Widgets.White, () => AskForWhatIsOwed(villager)));
            }
        }

        if (StorageRules.IsTeller(villager.TypeId))
        {
            choices.Add(new Choice("OPEN MY VAULT", Widgets.White, () => VaultRequested?.Invoke(villager)));

            if (BankOf?.Invoke(villager) is { } bank && _player is { } customer)
            {
                // A vault at full size keeps the storage answer but fades it, with no action and
                // no price.
                if (bank.AtMax)
                {
                    choices.Add(new Choice("BUY STORAGE SPACE", Widgets.Dim, null)
                    {
                        Faded = true,
                        Reason = "YOUR VAULT IS FULL SIZE",
                    });
                }
                else
                {
                    choices.Add(new Choice("BUY STORAGE SPACE", Widgets.White, () => RowRequested?.Invoke(villager))
                    {
                        Price = bank.RowPrice.ToString("N0"),
                        Coin = true,
                        PriceColour = customer.Coins >= bank.RowPrice ? Widgets.GoodText : Widgets.DangerText,
                    });
                }
            }
        }

        if (StorageRules.SellsChests(villager.TypeId))
        {
            choices.Add(new Choice("PURCHASE STORAGE CHESTS", Widgets.White, () => ChestShopRequested?.Invoke(villager)));
        }

        if (OffersEmployment?.Invoke(villager) ?? false)
        {
            // Opens the employment page with the offer text as its speech; an absent offer gives
            // empty speech, so the page shows no reply.
            choices.Add(new Choice("ASK ABOUT EMPLOYMENT", Widgets.White,
                () => Turn(Page.Employment, EmploymentOffer?.Invoke(villager) ?? "")));
        }

        var story = StoryOffer?.Invoke(villager);
        if (story != null && story.Length > 0)
        {
            var startsQuest = StoryStartsQuest?.Invoke(villager) ?? false;
            var quest = startsQuest ? StoryQuestOf?.Invoke(villager) : null;
            // Without a CaptainLevel callback, the level passed to the tag helpers is
            // int.MaxValue.
            var level = CaptainLevel?.Invoke() ?? int.MaxValue;
            choices.Add(new Choice(story, Widgets.Legend, () => TakeTheStory(villager))
            {
                Tag = startsQuest ? Quests.StartsTag(quest, level) : "",
                TagColour = startsQuest && Quests.StartsTagWarns(quest, level) ? Widgets.WarnText : null,
            });
        }

        // Always last, and so it is the row pinned below the others when the answers overflow.
        choices.Add(new Choice("SAY NOTHING AND WALK AWAY", Widgets.Dim, () => CloseRequested?.Invoke()));
        return choices;
    }

    private void AskForTheDeed(Villager villager)
    {
        // One deed request at a time: further clicks are ignored until Said answers, Turn changes
        // page, or Update's 20-second wait runs out.
        if (_deedAsked)
        {
            return;
        }

        _deedAsked = true;
        _deedAskedFor = 0f;
        DeedRequested?.Invoke(villager);
    }

    private void AskForWhatIsOwed(Villager villager)
    {
        // Clearing the pending deed means Said cannot take the reply to this debt request for a
        // purchase.
        _deedAsked = false;
        OwedRequested?.Invoke(villager);
    }

    private List<Choice> Receipt() =>
    [
        new Choice(ReceiptLine, Widgets.White, () => CloseRequested?.Invoke()),
    ];

    /// <summary>
    /// The forge-kind label depends on the teacher: drafters offer drafting, others offer forge
    /// training.
    /// </summary>
    internal static string AskLabel(string typeId, TrainingKind kind) => kind switch
    {
        TrainingKind.Gear => "INQUIRE ABOUT GEAR TRAINING",
        TrainingKind.Plan => "INQUIRE ABOUT PLANS",
        _ => Trainings.TeacherOf(typeId) == Teacher.Drafter ? "INQUIRE ABOUT DRAFTING" : "INQUIRE ABOUT FORGE TRAINING",
    };

    /// <summary>A drafter whose land is all sold has nothing left to draft on.</summary>
    private bool DraftingShut(Villager villager) =>
        Trainings.TeacherOf(villager.TypeId) == Teacher.Drafter
        && LandOf?.Invoke(villager) is { } land
        && !land.Sells;

    private List<Choice> Employment(Villager villager) =>
    [
        new Choice("ACCEPT THE JOB", Widgets.White, () =>
        {
            // The page turns back to the greeting before the event is raised. A reply that comes
            // through Said during the event then shows on the greeting page, because Said sets
            // _answered.
            Turn(Page.Greeting, "");
            EmploymentRequested?.Invoke(villager);
        }),
        new Choice("BACK", Widgets.Dim, () => Turn(Page.Greeting, "")),
    ];

    private List<Choice> Lessons(Villager villager)
    {
        var choices = new List<Choice>();

        // Without a player or the RingOf callback, the page holds only BACK.
        if (_player is { } player && RingOf?.Invoke(villager) is int tier)
        {
            var offers = Trainings.TaughtBy(villager.TypeId).Where(o => o.Kind == _kind).ToList();
            // Only plans are split into pages; other kinds list every offer on one page.
            var pages = _kind == TrainingKind.Plan ? PlanPages(offers.Count) : 1;
            // Clamped here because TurnPlans raises the page with no upper bound. An empty list
            // gives 1 page and page 0.
            _plansPage = Math.Clamp(_plansPage, 0, pages - 1);

            IEnumerable<TrainingOffer> shown = pages <= 1
                ? offers
                : offers.Skip(_plansPage * PlansPerPage).Take(PlansPerPage);

            foreach (var lesson in shown)
            {
                var label = lesson.Display.ToUpperInvariant();
                var portrait = lesson.Kind == TrainingKind.Plan
                    ? HomesteadPlans.FindByTrainingId(lesson.Id)?.Structure ?? ""
                    : "";

                // Four cases in order: known, not taught at this tier, free, and priced. A
                // not-here answer stays clickable and goes through Learn, whose reply reports the
                // outcome.
                if (player.KnowsTraining(lesson.Id))
                {
                    choices.Add(new Choice(label, Widgets.Dim, null)
                    {
                        Faded = true,
                        Price = "KNOWN",
                        PriceColour = Widgets.GoodText,
                        Portrait = portrait,
                    });
                }
                else if (!Trainings.TaughtIn(lesson, tier))
                {
                    choices.Add(new Choice(label, Widgets.Dim, () => Learn(villager, lesson))
                    {
                        Faded = true,
                        Price = "NOT HERE",
                        PriceColour = Widgets.DangerText,
                        Reason = Trainings.WhereTaught(lesson),
                        Portrait = portrait,
                    });
                }
                else if (lesson.Price <= 0)
                {
                    choices.Add(new Choice(label, Widgets.White, () => Learn(villager, lesson))
                    {
                        Price = "FREE",
                        PriceColour = Widgets.GoodText,
                        Portrait = portrait,
                    });
                }
                else
                {
                    choices.Add(new Choice(label, Widgets.White, () => Learn(villager, lesson))
                    {
                        Price = lesson.Price.ToString("N0"),
                        Coin = true,
                        PriceColour = player.Coins >= lesson.Price ? Widgets.GoodText : Widgets.DangerText,
                        Portrait = portrait,
                    });
                }
            }

            // With 14 plans there are 3 pages. Page 1 gets MORE PLANS marked PAGE 1 OF 3, page 2
            // gets both answers with the count only on MORE PLANS, and page 3 gets EARLIER PLANS
            // marked PAGE 3 OF 3, so each page shows the count once.
            if (pages > 1)
            {
                var pageOf = $"PAGE {_plansPage + 1} OF {pages}";
                if (_plansPage + 1 < pages)
                {
                    choices.Add(new Choice(MorePlansLine, Widgets.White, () => TurnPlans(1))
                    {
                        Price = pageOf,
                        PriceColour = Widgets.Dim,
                    });
                }

                if (_plansPage > 0)
                {
                    choices.Add(new Choice(EarlierPlansLine, Widgets.White, () => TurnPlans(-1))
                    {
                        Price = _plansPage + 1 == pages ? pageOf : "",
                        PriceColour = Widgets.Dim,
                    });
                }
            }
        }

        choices.Add(new Choice("BACK", Widgets.Dim, () => Turn(Page.Greeting, "")));
        return choices;
    }

    private void TurnPlans(int by)
    {
        // Resets scrolling, so the new page starts from its first answer.
        _plansPage = Math.Max(0, _plansPage + by);
        _scroll = 0;
    }

    private void AskAbout(Villager villager, TrainingKind kind)
    {
        // The lessons page always opens on the first plans page.
        _kind = kind;
        _plansPage = 0;
        Turn(Page.Lessons, Introduction(villager, kind));
    }

    /// <summary>
    /// The wording rests on three facts about this villager's offers of the kind: whether any
    /// unknown offer is taught at this tier, whether any unknown offer is taught only elsewhere,
    /// and whether any is already known.
    /// </summary>
    private string Introduction(Villager villager, TrainingKind kind)
    {
        var player = _player;
        if (player == null || RingOf?.Invoke(villager) is not int tier)
        {
            return "";
        }

        var offers = Trainings.TaughtBy(villager.TypeId).Where(o => o.Kind == kind).ToList();
        var teachable = offers.Any(o => !player.KnowsTraining(o.Id) && Trainings.TaughtIn(o, tier));
        var elsewhere = offers.Any(o => !player.KnowsTraining(o.Id) && !Trainings.TaughtIn(o, tier));
        var known = offers.Any(o => player.KnowsTraining(o.Id));

        // Nothing teachable here. The wording depends only on whether the player already knows
        // some of it.
        if (!teachable)
        {
            return known
                ? "YOU HAVE LEARNED ALL I CAN TEACH YOU HERE. THE REST IS TAUGHT FURTHER OUT."
                : "I CANNOT TEACH YOU ANY OF IT HERE. IT IS TAUGHT FURTHER OUT.";
        }

        if (kind == TrainingKind.Plan)
        {
            return "THESE ARE THE PLANS I HAVE DRAWN FOR THE TOWN'S HOUSES AND MILLS. BUY ONE ONCE AND YOU MAY BUILD FROM IT ON YOUR OWN LAND AS OFTEN AS YOU LIKE."
                + (PlanPages(offers.Count) > 1 ? " THEY RUN FROM THE CHEAPEST UP, AND THERE ARE MORE OVER THE PAGE." : "");
        }

        var what = kind == TrainingKind.Forge
            ? Trainings.TeacherOf(villager.TypeId) == Teacher.Drafter
                ? "I CAN TEACH YOU TO DRAW A BUILDING OF YOUR OWN AT A DRAFTING TABLE."
                : "I CAN TEACH YOU TO MAKE WHAT I MAKE."
            : "I CAN SHOW YOU HOW TO USE WHAT YOU CARRY.";
        // Also true for an empty offer list, where All holds vacuously; that case already returned
        // above because nothing is teachable.
        var cost = offers.All(o => o.Price <= 0)
            ? " I DO NOT CHARGE FOR IT."
            : " YOU PAY FOR A LESSON ONCE, AND IT STAYS WITH YOU.";
        return what + cost + (elsewhere ? " WHAT I CANNOT TEACH YOU HERE IS TAUGHT FURTHER OUT." : "");
    }

    private void Learn(Villager villager, TrainingOffer offer)
    {
        // Checks run in order: an open conversation and tier, then an ongoing fight, then the
        // server hook. Only after these is the lesson taught here.
        var player = _player;
        if (player == null || RingOf?.Invoke(villager) is not int tier)
        {
            return;
        }

        if (player.FightHolds)
        {
            Answer("NOT NOW - THE FIGHT IS ON");
            return;
        }

        // When AskTheServer returns true, nothing is taught and no reply is set here.
        if (AskTheServer?.Invoke(villager, offer) ?? false)
        {
            return;
        }

        var lesson = Trainings.Teach(player, offer, tier);
        if (lesson == Lesson.Learned)
        {
            Sfx.Play("pickup", 0.7f, 1f);
        }

        // Every local attempt, whether successful or not, replaces the speech with the reply built
        // from the lesson outcome.
        Answer(BenchRequests.LessonSays(lesson, offer, player));
    }

    /// <summary>The villager's reply to something asked of them elsewhere - a deed, a debt, a lesson.</summary>
    public void Said(string line, bool learned)
    {
        // A successful reply plays the pickup sound, whatever request it answers.
        if (learned)
        {
            Sfx.Play("pickup", 0.7f, 1f);
        }

        // A successful reply while a deed request is pending is taken as the purchase, and the
        // receipt page opens with the reply as its speech. Any reply clears the pending request.
        var bought = _deedAsked && learned;
        _deedAsked = false;
        if (bought)
        {
            Turn(Page.Receipt, line);
            return;
        }

        // On the receipt page a failed reply is ignored, so the receipt speech stays up.
        if (_page == Page.Receipt && !learned)
        {
            return;
        }

        // On the greeting page Lines shows _said only when _answered is set, so an empty reply
        // leaves the greeting lines in place.
        _answered = line.Length > 0;
        Answer(line);
    }

    private void Turn(Page page, string said)
    {
        // Every page change clears the scroll, the reply flag and any pending deed request, then
        // restarts typing with the new speech.
        _page = page;
        _scroll = 0;
        _answered = false;
        _deedAsked = false;
        Answer(said);
    }

    private void Answer(string said)
    {
        _said = said;
        // Any new speech restarts the typing and babble from the first character.
        Restart();
    }

    private void DrawChoices(Layout layout, IReadOnlyList<Choice> choices)
    {
        _drawn.Clear();

        // When the answers overflow, the last one (the way out) stays pinned below the scrolled rest.
        var overflows = choices.Count > layout.Rows;
        // Example: 10 answers with 7 rows overflow. Six scrolled rows show out of the first 9
        // answers, so _scroll is held between 0 and 3, and answer 10 is drawn below them.
        var rows = overflows ? layout.Rows - 1 : choices.Count;
        var scrolled = overflows ? choices.Count - 1 : choices.Count;
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, scrolled - rows));

        var y = layout.ChoicesY;
        for (var i = 0; i < rows; i++)
        {
            var choice = choices[_scroll + i];
            Line(y, choice);
            // Each row takes its own height plus the 4-pixel gap, so thumbnails and wrapped
            // answers push later rows down.
            y += HeightOf(choice) + OptionGap;
        }

        if (!overflows)
        {
            return;
        }

        Line(y, choices[choices.Count - 1]);
        // The track sits at x 924, right of the prices. It spans only the scrolled rows, from the
        // first answer down to the end of the last scrolled one.
        _w.ScrollTrack(924f, layout.ChoicesY, y - OptionGap - layout.ChoicesY, rows, scrolled, _scroll);
    }

    private void Line(float y, Choice choice)
    {
        _drawn.Add((choice, y));

        // Hover and the hot region cover the full row height, and only answers with an action
        // respond.
        var height = HeightOf(choice);
        var hovered = !_inert && choice.Chosen != null && _w.Hovered(ContentX, y, ContentW, height);
        var (lines, tagLine, tagX) = WrapOf(choice);
        // The text block is centred in the row: a 72-pixel thumbnail row with 32 pixels of text
        // starts the text at y + 20.
        var textY = y + (height - TextHeightOf(choice)) * 0.5f;
        var labelX = LabelXOf(choice);

        if (choice.Price.Length > 0)
        {
            var priceX = PriceRight - BitmapFont.Measure(choice.Price, 2);
            _w.Label(priceX, textY + 9f, 2, choice.Price, choice.PriceColour);
            if (choice.Coin)
            {
                Icons.Draw(_w.Ui, Icon.Coin, priceX - 22f, textY + 8f, 16f, choice.PriceColour, null);
            }
        }

        var lineY = textY + 9f;
        // Faded answers use dim ink and brighten slightly on hover; live answers switch to the
        // speech colour on hover.
        var ink = choice.Faded
            ? hovered ? Widgets.Dim : Widgets.Fade(Widgets.Dim, 0.55f)
            : hovered ? Speech : choice.Rest;

        // Only answers not faded get the chevron and hover bar. Faded ones show neither, even when
        // they can still be clicked.
        if (!choice.Faded)
        {
            if (hovered)
            {
                _w.Ui.Rect(ContentX, y, 2f, height, Speech);
            }

            DrawChevron(ChevronX, textY + 10f, hovered ? Speech : Widgets.Dim);
        }

        if (choice.Portrait.Length > 0)
        {
            // The thumbnail sits at SayLabelX, centred vertically, and LabelXOf moves the wording
            // right by the thumbnail row.
            StructureThumbnail.Draw(_w, choice.Portrait, SayLabelX, y + (height - PortraitSize) * 0.5f, PortraitSize, true);
        }

        for (var i = 0; i < lines.Count; i++)
        {
            // Empty lines added by WrapOf for a tag or reason are not drawn themselves.
            if (lines[i].Length > 0)
            {
                _w.Label(labelX, lineY + i * ChoiceLinePitch, 2, lines[i], ink);
            }
        }

        if (tagLine >= 0)
        {
            _w.Label(labelX + tagX, lineY + tagLine * ChoiceLinePitch, 2, choice.Tag, choice.TagColour ?? Widgets.GoodText);
        }

        if (choice.Faded && choice.Reason.Length > 0)
        {
            var last = lines[^1];
            // The reason's position follows WrapOf: 12 pixels after a non-empty last line, or at
            // its start when WrapOf added an empty line.
            var reasonX = last.Length > 0 ? BitmapFont.Measure(last, 2) + ChevronSize : 0f;
            _w.Label(labelX + reasonX, lineY + (lines.Count - 1) * ChoiceLinePitch + 3.5f, 1, choice.Reason, Widgets.Dim);
        }

        if (!_inert && choice.Chosen is { } chosen)
        {
            _w.Hot(ContentX, y, ContentW, height, chosen);
        }
    }

    private void DrawChevron(float x, float y, Vector4 colour)
    {
        foreach (var (dx, dy) in Chevron)
        {
            _w.Ui.Rect(x + dx, y + dy, 2f, 2f, colour);
        }
    }

    /// <summary>
    /// Read by checks: the rows laid out in the last DrawChoices pass, and the layout from the last
    /// draw.
    /// </summary>
    internal IReadOnlyList<(Choice Choice, float Y)> DrawnForChecks => _drawn;

    /// <summary>
    /// Follows Lines: on the greeting page the reply counts only once _answered is set.
    /// </summary>
    internal string AnswerForChecks => _page == Page.Greeting && !_answered ? "" : _said;

    internal Layout LaidOutForChecks { get; private set; }

    private void TakeTheStory(Villager villager)
    {
        // A non-empty confirmation puts up the box, and the choice waits for CONTINUE; otherwise
        // the story is chosen at once.
        var confirm = StoryConfirm?.Invoke(villager);
        if (confirm != null && confirm.Length > 0)
        {
            _asking = villager;
            _askingText = confirm;
            return;
        }

        StoryChosen?.Invoke(villager);
    }

    private void DrawAsk(int width, int height, Villager asked)
    {
        // Box height is 64 + lines × 22 + 24 + 32 + 24, so three lines of text give a 210-pixel
        // box.
        var lines = WrapToRow(_askingText, AskScale);
        var boxHeight = AskTextY + lines.Count * AskLinePitch + 24f + OptionH + 24f;
        var (x, y) = SmallWindow.Place(width, height, boxHeight);

        _w.Frame(x, y, 400f, boxHeight, null);
        SmallWindow.Head(_w, x, y, "CONTINUE?");

        for (var i = 0; i < lines.Count; i++)
        {
            _w.Label(x + ChevronSize, y + AskTextY + i * AskLinePitch, AskScale, lines[i], Widgets.White);
        }

        var buttonW = 184f;
        var buttonY = y + boxHeight - 24f - OptionH;
        // Both button rectangles are kept for checks. In the 400-pixel box the buttons take 12 +
        // 184 + 8 + 184 = 388, leaving 12 on the right.
        ContinueForChecks = (x + ChevronSize, buttonY, buttonW, OptionH);
        NotYetForChecks = (x + ChevronSize + buttonW + 8f, buttonY, buttonW, OptionH);

        _w.Button(ContinueForChecks.X, buttonY, buttonW, OptionH, "CONTINUE", () =>
        {
            _asking = null;
            // Closes the box before raising the event, so answers are live again on the next draw.
            StoryChosen?.Invoke(asked);
        }, Widgets.Good, true);
        _w.Button(NotYetForChecks.X, buttonY, buttonW, OptionH, "NOT YET", () => _asking = null, null, true);
    }

    private static List<string> WrapToRow(string text, int scale)
    {
        var lines = new List<string>();
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var tried = line.Length == 0 ? word : line + " " + word;
            // Wraps to 376 pixels, the 400-pixel box less 12 on each side.
            if (line.Length > 0 && BitmapFont.Measure(tried, scale) > 376f)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = tried;
            }
        }

        // Unlike WrapOf, empty or all-space text yields no lines at all.
        if (line.Length > 0)
        {
            lines.Add(line);
        }

        return lines;
    }

    internal string? AskingForChecks => _asking != null ? _askingText : null;

    internal (float X, float Y, float W, float H) ContinueForChecks { get; private set; }

    internal (float X, float Y, float W, float H) NotYetForChecks { get; private set; }

    /// <summary>
    /// Lays out with no extra height for wrapped lines or thumbnails, and records the layout as
    /// Draw does.
    /// </summary>
    internal void DrawChoicesForChecks(int speechLines, IReadOnlyList<Choice> choices)
    {
        var layout = Arrange(speechLines, choices.Count, 0f);
        LaidOutForChecks = layout;
        DrawChoices(layout, choices);
    }

    /// <summary>Breaks <paramref name="text"/> into lines of at most <paramref name="columns"/> characters, at spaces where it can.</summary>
    internal static void Wrap(string text, int columns, List<string> into)
    {
        // An empty line becomes one empty row, which keeps the blank separator in the greeting.
        if (text.Length == 0)
        {
            into.Add("");
            return;
        }

        var start = 0;
        while (start < text.Length)
        {
            if (text.Length - start <= columns)
            {
                into.Add(text[start..]);
                return;
            }

            // Breaks just after the last space within the column limit, so the space stays on the
            // earlier row and no characters are lost. With 64 columns and a space at index 59, the
            // row is characters 0 to 59 and the next row starts at 60; with no space, the text is
            // cut at exactly 64.
            var end = 0;
            for (var at = start + columns; at > start; at--)
            {
                if (text[at - 1] == ' ')
                {
                    end = at;
                    break;
                }
            }

            if (end <= start)
            {
                end = start + columns;
            }

            into.Add(text[start..end]);
            start = end;
        }
    }

    private string[] Lines(Villager villager)
    {
        // A non-empty reply replaces the greeting on any page other than greeting, and on the
        // greeting page only after Said has answered there.
        if ((_page != Page.Greeting || _answered) && _said.Length > 0)
        {
            return [_said];
        }

        // Blank or whitespace-only lines are skipped. A type with no usable lines falls back to
        // the shared lines.
        var own = villager.Type?.Dialogue.Where(line => line.Trim().Length > 0).ToArray();
        var lines = own != null && own.Length > 0 ? own : Anyone;

        if (_toTheMayor)
        {
            var mayor = villager.Type?.MayorDialogue.Where(line => line.Trim().Length > 0).ToArray();
            if (mayor != null && mayor.Length > 0)
            {
                lines = mayor;
            }
        }

        // The same name and village always pick the same line. The greeting is that line, a blank
        // row, and the village line.
        var pick = (int)(Hash(villager.Name, villager.Village) % (uint)lines.Length);
        return [lines[pick].ToUpperInvariant(), "", "YOU ARE IN " + villager.Village.ToUpperInvariant() + "."];
    }

    internal static uint PersonOf(string name, string village) => Hash(name, village);

    internal static float VoiceOf(string name, string village) =>
        1f + Hash(name, village) % 1000u / 1000f * 0.42f;

    /// <summary>
    /// A 32-bit FNV-1a hash over the name's characters and then the village's, with no separator
    /// between them. Voice, line choice, tune seed and PersonOf all derive from it.
    /// </summary>
    private static uint Hash(string name, string village)
    {
        var hash = 2166136261u;
        foreach (var ch in name)
        {
            hash ^= ch;
            hash *= 16777619u;
        }

        foreach (var ch in village)
        {
            hash ^= ch;
            hash *= 16777619u;
        }

        return hash;
    }

    /// <summary>The ink for things the villager has to say.</summary>
    internal static readonly Vector4 Speech = new Vector4(0.98f, 0.94f, 0.88f, 1f);

    /// <summary>
    /// Pixel offsets from the chevron's origin, each drawn as a 2 × 2 square.
    /// </summary>
    private static readonly (int X, int Y)[] Chevron =
    [
        (3, 1), (5, 3), (7, 5), (5, 7), (3, 9),
    ];

    /// <summary>What anyone says when their kind has nothing of its own to say.</summary>
    private static readonly string[] Anyone =
    [
        "THIS IS A SMALL PLACE, BUT IT IS OURS.",
        "THE WELL HAS NEVER RUN DRY. NOT ONCE.",
        "TRAVELLERS ARE WELCOME HERE. MOST OF THEM.",
    ];

    /// <summary>
    /// Screen y positions for one draw: the panel top, the first speech row, the first answer, the
    /// hint, and how many answer rows fit.
    /// </summary>
    internal readonly record struct Layout(float Top, float SpeechY, float ChoicesY, int Rows, float HintY);

    /// <summary>
    /// One thing that can be asked of the villager, and what it does. An answer with no
    /// <see cref="Chosen"/> is shown but cannot be picked.
    /// </summary>
    [SuppressMessage("Design", "CA1034", Justification = "A row on a page.")]
    internal sealed record Choice(string Label, Vector4 Rest, Action? Chosen)
    {
        /// <summary>Drawn dimmed, with its <see cref="Reason"/> beside it.</summary>
        internal bool Faded { get; init; }

        /// <summary>
        /// Printed only when Faded is set.
        /// </summary>
        internal string Reason { get; init; } = "";

        /// <summary>A price, printed at the window's right-hand side.</summary>
        internal string Price { get; init; } = "";
        /// <summary>
        /// Without a set colour, a price uses dim ink.
        /// </summary>
        internal Vector4 PriceColour { get; init; } = Widgets.Dim;
        internal bool Coin { get; init; }

        /// <summary>A word set beside the answer, such as "[STARTS QUEST]".</summary>
        internal string Tag { get; init; } = "";
        /// <summary>
        /// When null, the tag is drawn in the good-text colour.
        /// </summary>
        internal Vector4? TagColour { get; init; }

        /// <summary>A thumbnail of what this answer would let the player build, drawn before the wording.</summary>
        internal string Portrait { get; init; } = "";
    }

    /// <summary>A landowner's records: whether a deed is for sale, its price, whether something is owed, and the form of address.</summary>
    public readonly record struct LandCounter(bool Sells, int Price, bool Owed, bool Sir);

    /// <summary>A teller's offer: the price of another storage row, and whether the vault is already at its largest.</summary>
    public readonly record struct BankCounter(int RowPrice, bool AtMax);

    /// <summary>
    /// Greeting is the default value, so a new screen and Reset both start on the greeting page.
    /// </summary>
    private enum Page
    {
        Greeting = 0,
        Employment = 1,
        Lessons = 2,
        Receipt = 3,
    }
}
