using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// What is said in the corner, when it is said, and how long it lingers
/// after it has been said.
///
/// A card comes in, sits for its moment, is gone, and what is left is the
/// objective written in the corner.
/// </summary>
public sealed class QuestCards
{
    public const float LeadIn = 0.8f;
    public const float EndLeadIn = 1.1f;
    public const float PopIn = 0.24f;
    public const float PopHold = 2.7f;
    public const float PopOut = 0.6f;
    public const float ObjectiveAt = 2.74f;
    public const float TrackerIn = 0.35f;
    public const float NewFor = 5f;
    public const float DoneHold = 2.4f;
    public const float DoneOut = 0.6f;
    public const float NextObjectiveAfter = DoneHold;
    /// <summary>How long the just-finished objective's line stays readable
    /// before a new line arrives, when the next objective began with it.</summary>
    public const float GivenLead = 0.3f;
    public const float CountGlow = 0.9f;
    public const float PathGrows = 0.9f;
    public const int WordScale = 5;
    public const float StampFrom = 7.6f;

    /// <summary>The cleared list behind the word. It starts 0.45 s after
    /// the word has landed and runs at 0.32 s a line, slow enough that
    /// "+50 XP" can be read.</summary>
    public const float RewardsFrom = 0.69f;
    public const float RewardEvery = 0.32f;
    public const float RewardPop = 0.18f;
    /// <summary>How long the rewards stay readable after the last one has
    /// landed. This is what the word's hold is stretched by, so the card
    /// is never replaced while somebody is reading its prize.</summary>
    public const float RewardsLinger = 1.8f;
    public const float RewardPitch = 26f;

    /// <summary>The title of the card an area's clear puts up, so that a
    /// caller that wants "did the card say the area is clear" reads like
    /// English rather than like its own implementation.</summary>
    public const string AreaClearedWord = "AREA CLEARED";
    public const float AreaLeadIn = LeadIn - 0.3f;
    public const float AnnounceLeadIn = LeadIn - 0.2f;

    private static readonly Vector4 HandedInk = new(1f, 0.92f, 0.72f, 1f);
    private static readonly Vector4 RewardBlue = new(0.55f, 0.85f, 1f, 1f);

    private Quest? _card;
    private float _cardAge;
    private bool _cardSounded;
    private (Quest Quest, QuestObjective Objective)? _objective;
    private float _objectiveAge;
    private bool _objectiveArrived;
    private bool _objectiveSilent;
    private (Quest Quest, QuestObjective Objective)? _done;
    private float _doneAge;
    private bool _doneSounded;
    private Quest? _startsNext;
    private (string Word, IReadOnlyList<string> Lines, float Hold)? _announce;
    private float _announceAge;
    private bool _announceSounded;
    private string _cardWord = "QUEST STARTED";
    private string _cardSound = "quest_accepted";
    private float _countedAge = CountGlow;
    private readonly List<string> _rewards = new();

    /// <summary>The XP a finished quest's card lists.</summary>
    public Func<Quest, int> XpOf { get; set; } = quest => quest.Xp;

    public string? Card => _card?.Title;

    /// <summary>
    /// What the card says above the title.
    /// </summary>
    public string? CardWord => _cardWord;

    /// <summary>
    /// True while the card is on screen.
    /// </summary>
    public bool CardShowing => _card is not null && _cardAge >= 0f;

    /// <summary>The objective the corner is showing, once it has arrived.</summary>
    public QuestObjective? Shown => _objectiveArrived ? _objective?.Objective : null;

    /// <summary>The objective just finished, while its line is still up.</summary>
    public QuestObjective? ShownDone => _done?.Objective;

    /// <summary>How far the path to the shown objective has been drawn, from
    /// nothing to whole; a restored objective is whole at once.</summary>
    public float PathReveal =>
        _objectiveArrived
            ? (!_objectiveSilent ? Math.Clamp(_objectiveAge / PathGrows, 0f, 1f) : 1f)
            : 0f;

    public void QuestStarted(Quest quest)
    {
        // A start that arrives while a QUEST COMPLETE or AREA CLEARED card is up waits in
        // _startsNext, so the listed rewards are never cut short; the same quest restarting
        // replaces the card at once.
        if (_card is not null && Lists && _card.Id != quest.Id)
        {
            _startsNext = quest;
            return;
        }
        _card = quest;
        _cardAge = -LeadIn;
        _cardSounded = false;
        _cardWord = "QUEST STARTED";
        _cardSound = "quest_accepted";
        _rewards.Clear();
    }

    public void QuestEnded(Quest quest)
    {
        _card = quest;
        _cardAge = -EndLeadIn;
        _cardSounded = false;
        _cardWord = "QUEST COMPLETE";
        _cardSound = "quest_complete";
        _rewards.Clear();
        // XP of zero or less adds no line, so the card may list nothing and keeps PopHold.
        var xp = XpOf.Invoke(quest);
        if (xp > 0) _rewards.Add($"+{xp} XP");
    }

    /// <summary>The lines a QUEST COMPLETE card will list, one by one,
    /// beneath the word. Empty on any other card.</summary>
    public IReadOnlyList<string> Rewards => _rewards;

    /// <summary>
    /// Add further lines to a finished quest's card — the money, the parts
    /// learnt — counting up one after another under the +XP line.
    ///
    /// The list is in the order the lines are given, so XP first and the
    /// rest after it; blank lines are dropped.
    /// </summary>
    public void AddRewards(IEnumerable<string> lines)
    {
        // Lines are only taken onto a card that lists rewards; otherwise they are dropped, and a
        // later QuestEnded clears the list anyway.
        if (_card is null || !Lists) return;
        _rewards.AddRange(lines.Where(l => !string.IsNullOrWhiteSpace(l)));
    }

    /// <summary>
    /// Whether a card lists rewards is read from its word, so the word strings are what separate
    /// the card kinds.
    /// </summary>
    private bool Lists => _cardWord is "QUEST COMPLETE" or AreaClearedWord;

    /// <summary>
    /// Put up a cleared area's card: its name, and what it was worth, listed
    /// one after another by the same reveal a finished quest's card has.
    /// </summary>
    public void AreaCleared(string place, IEnumerable<string> lines)
    {
        // A cleared area borrows a Quest with an id prefixed "area-cleared:" so it cannot match a
        // real quest's id in QuestStarted or ObjectiveGiven.
        _card = new Quest("area-cleared:" + place, place, Array.Empty<QuestObjective>(), 0, "");
        _cardAge = -AreaLeadIn;
        _cardSounded = false;
        _cardWord = AreaClearedWord;
        _cardSound = "quest_complete";
        _rewards.Clear();
        _rewards.AddRange(lines.Where(l => !string.IsNullOrWhiteSpace(l)));
    }

    /// <summary>How many of the lines are up by now.</summary>
    public int RewardsShown =>
        _card is not null && Lists && _cardAge >= RewardsFrom
            ? Math.Min(_rewards.Count, (int)MathF.Floor((_cardAge - RewardsFrom) / RewardEvery) + 1)
            : 0;

    /// <summary>How long the card stays up.</summary>
    public float CardHold =>
        Lists && _rewards.Count > 0
            ? MathF.Max(PopHold, 0.45f + (_rewards.Count - 1) * RewardEvery + RewardsLinger)
            : PopHold;

    /// <summary>The ink a line of a finished quest's card is drawn in: XP
    /// in RewardBlue, parts learnt in Legend, the rest in HandedInk.</summary>
    internal static Vector4 RewardInk(string line) =>
        line.EndsWith(" XP", StringComparison.Ordinal) ? RewardBlue
        : line.StartsWith("LEARNT", StringComparison.Ordinal) ? Widgets.Legend
        : HandedInk;

    /// <summary>
    /// Put a new objective in the corner.
    ///
    /// It arrives once the quest's card has had its moment, or once the
    /// objective just finished has had its line read.
    /// </summary>
    public void ObjectiveGiven(Quest quest, QuestObjective objective)
    {
        if (!InTheCorner(objective)) return;
        _objective = (quest, objective);
        _objectiveArrived = false;
        _objectiveSilent = false;
        _countedAge = CountGlow;
        // While the same quest's card is still up, the objective arrives when the card reaches
        // ObjectiveAt rather than after the usual pause.
        var wasShowing = _card is not null && _card.Id == quest.Id && _cardAge < ObjectiveAt;
        // After a finished objective, the new one waits until the done line has had
        // NextObjectiveAfter seconds, but never less than GivenLead.
        var pause = _done is not null ? MathF.Max(GivenLead, NextObjectiveAfter - _doneAge) : GivenLead;
        // A negative age is a wait; Update counts it up to zero, and only then does the objective
        // arrive with its sound.
        _objectiveAge = wasShowing ? -(ObjectiveAt - _cardAge) : -pause;
        if (_startsNext is { } next && next.Id == quest.Id)
        {
            // A start queued behind a listing card arrives only after that card ends (PopIn +
            // CardHold + PopOut - _cardAge), then its own LeadIn, then ObjectiveAt into the new
            // card. E.g. a fresh card with CardHold 2.7 gives 0.24 + 2.7 + 0.6 + 0.8 + 2.74 = 7.08
            // s of wait.
            _objectiveAge = -(PopIn + CardHold + PopOut - _cardAge + LeadIn + ObjectiveAt);
        }
    }

    /// <summary>Lights the count beside the objective it is counting on.</summary>
    public void ObjectiveProgressed(Quest quest, QuestObjective objective, int progress)
    {
        if (_objective is { } shown && shown.Objective.Id == objective.Id)
            _countedAge = 0f;
    }

    /// <summary>
    /// Which objectives the corner puts up at all.
    /// </summary>
    public static bool InTheCorner(QuestObjective objective) =>
        objective.Id != "pair_the_shield";

    /// <summary>
    /// While set, finished objectives are not put up in the corner.
    /// </summary>
    public bool Hush { get; set; }

    public void ObjectiveDone(Quest quest, QuestObjective objective)
    {
        // While hushed, a finished objective leaves the shown one and the done line untouched.
        if (Hush) return;
        // Only the objective on display is removed; a finished objective that isn't shown still
        // gets its done line.
        if (_objective is { } shown && shown.Objective.Id == objective.Id)
        {
            _objective = null;
            _objectiveArrived = false;
        }
        _done = (quest, objective);
        _doneAge = 0f;
        _doneSounded = false;
    }

    /// <summary>
    /// Put the corner back as though a quest that is already under way had just
    /// been told each of this far. A save carries no memory of the lines said
    /// on the way here, so without this the objective a reader woke up in the
    /// middle of would be in no words anywhere on screen.
    ///
    /// Written passively, not through ObjectiveGiven: a reload is not a new
    /// line, so this puts the corner up already there and silent.
    /// </summary>
    public void Restore(Quest quest, QuestObjective? objective)
    {
        // Restore always starts from an empty state; a null or hidden objective leaves the corner
        // empty.
        Clear();
        if (objective is null || !InTheCorner(objective)) return;
        _objective = (quest, objective);
        // Starting at NewFor puts the objective past its "NEW OBJECTIVE" window, and silent keeps
        // the path whole, so a reload looks settled.
        _objectiveAge = NewFor;
        _objectiveArrived = true;
        _objectiveSilent = true;
    }

    /// <summary>
    /// Put a word on screen that the quest log is not carrying, such as an
    /// area's name, with its lines beneath it, held for the given time.
    /// It waits until no quest card is showing.
    /// </summary>
    public void Announce(string word, IReadOnlyList<string> lines, float hold)
    {
        _announce = (word, lines, hold);
        _announceAge = -AnnounceLeadIn;
        _announceSounded = false;
    }

    public string? Announced => _announce?.Word;
    /// <summary>
    /// The announced word waits behind any card; its age does not move while a card is up.
    /// </summary>
    public bool AnnounceShowing => _announce is not null && _card is null && _announceAge >= 0f;

    public void Clear()
    {
        _announce = null;
        _card = null;
        _startsNext = null;
        _rewards.Clear();
        _cardWord = "QUEST STARTED";
        _cardSound = "quest_accepted";
        _objective = null;
        _done = null;
        _objectiveArrived = false;
        _objectiveSilent = false;
        _countedAge = CountGlow;
    }

    public void Update(float dt)
    {
        // A negative dt is taken as zero, so ages never run backwards and sounds are not replayed.
        dt = MathF.Max(0f, dt);
        if (_card is not null)
        {
            _cardAge += dt;
            if (!_cardSounded && _cardAge >= 0f)
            {
                _cardSounded = true;
                Sfx.Play(_cardSound, 0.9f, 1f);
            }
            // The card ends after its pop-in, hold and pop-out; CardHold is read now, so rewards
            // added late lengthen it.
            if (_cardAge >= PopIn + CardHold + PopOut)
            {
                _card = null;
                _rewards.Clear();
                if (_startsNext is { } next)
                {
                    _startsNext = null;
                    // The queued start replays through QuestStarted only after _card is null, so
                    // it cannot be queued a second time.
                    QuestStarted(next);
                }
            }
        }
        if (_announce is { } a && _card is null)
        {
            _announceAge += dt;
            if (!_announceSounded && _announceAge >= 0f)
            {
                _announceSounded = true;
                Sfx.Play("quest_complete", 0.9f, 1f);
            }
            if (_announceAge >= PopIn + a.Hold + PopOut)
                _announce = null;
        }
        // The count glow runs from 0 up to CountGlow and stays there, which means no glow.
        _countedAge = MathF.Min(CountGlow, _countedAge + dt);
        if (_objective is not null)
        {
            _objectiveAge += dt;
            if (!_objectiveArrived && _objectiveAge >= 0f)
            {
                _objectiveArrived = true;
                Sfx.Play("objective_new", 0.75f, 1f);
            }
        }
        if (_done is not null)
        {
            // The done sound plays on the first Update after ObjectiveDone, with no lead-in.
            if (!_doneSounded)
            {
                _doneSounded = true;
                Sfx.Play("objective_done", LeadIn, 1f);
            }
            _doneAge += dt;
            if (_doneAge >= DoneHold + DoneOut)
                _done = null;
        }
    }

    /// <summary>
    /// The card and the corner.
    /// </summary>
    public void Draw(UiRenderer ui, int width, int height, float top, string? detail)
    {
        DrawCard(ui, width, height);
        DrawCorner(ui, top, detail);
    }

    /// <summary>
    /// Where the card sits, as a share of the screen's height.
    /// </summary>
    private const float CardCentre = 0.25f;

    /// <summary>
    /// The big card, or the announced word when no card is up.
    /// </summary>
    public void DrawCard(UiRenderer ui, int width, int height)
    {
        // An announced word sits where the card would.
        if (_card is null && _announce is { } announced && _announceAge >= 0f)
        {
            DrawAnnounce(ui, width, height, announced.Word, announced.Lines, announced.Hold);
            return;
        }
        if (_card is not { } card || _cardAge < 0f) return;
        var a = _cardAge;
        var gone = PopIn + CardHold + PopOut;
        // The card fades in over 0.12 s and out over the last 0.6 s, the same as PopOut, so alpha
        // reaches zero just as Update drops it.
        var alpha = Math.Clamp(MathF.Min(a / 0.12f, (gone - a) / 0.6f), 0f, 1f);
        if (alpha <= 0f) return;
        var cx = width * 0.5f;
        var cy = height * CardCentre;

        // The backing, which grows with the reward lines as they come in,
        // and fades out to either side.
        var lists = Lists;
        var grown = lists ? RewardsGrown(a) : 0f;
        var w = lists && _rewards.Count > 0
            ? MathF.Max(560f, _rewards.Max(l => BitmapFont.Measure(l, 2)) + 120f)
            : 560f;
        // The first reward line grows the backing by up to 16 px; every further line adds
        // RewardPitch once it has settled.
        var h = 140f + Math.Clamp(grown, 0f, 1f) * 16f + MathF.Max(0f, grown - 1f) * RewardPitch;
        var y = cy - 48f;
        var panel = Widgets.Panel;
        var bodyAlpha = 0.62f * alpha;
        ui.Rect(cx - w * 0.5f, y, w, h, Widgets.Fade(panel, bodyAlpha));
        const int steps = 45;
        const float stepW = 4f;
        for (var s = 0; s < steps; s++)
        {
            // Smoothstep across the 45 strips fades the backing's sides from the body's alpha to
            // nearly nothing over 180 px.
            var t = 1f - (s + 0.5f) * stepW / (steps * stepW);
            t = t * t * (3f - 2f * t);
            var fade = Widgets.Fade(panel, bodyAlpha * t);
            ui.Rect(cx + w * 0.5f + s * stepW, y, stepW, h, fade);
            ui.Rect(cx - w * 0.5f - (s + 1) * stepW, y, stepW, h, fade);
        }

        // The word, reading what the card is about: a quest starting, a
        // quest ending, an area cleared. It lands in place in Legend gold.
        var p = Math.Clamp(a / PopIn, 0f, 1f);
        // EaseOutBack overshoots past 1, so the word dips below WordScale before settling, which
        // reads as a stamp.
        var stampScale = float.Lerp(StampFrom, WordScale, EaseOutBack(p));
        ui.TextCentredScaled(cx, cy, stampScale, Widgets.Fade(Widgets.Legend, alpha), _cardWord);

        // The title appears after the stamp has landed, as the announcer's
        // name follows its word.
        var title = alpha * Math.Clamp((a - PopIn * 0.6f) / 0.25f, 0f, 1f);
        if (title <= 0f) return;
        var name = card.Title.ToUpperInvariant();
        var band = cy + 40f;
        if (name.Length > 0)
        {
            ui.TextCentred(cx, band, 3, Widgets.Fade(Widgets.White, title), name);
            var half = BitmapFont.Measure(name, 3) * 0.5f;
            var rule = Widgets.Fade(Widgets.Legend, title * LeadIn);
            ui.Rect(cx - half - 20f - 48f, band + 9f, 48f, 2f, rule);
            ui.Rect(cx + half + 20f, band + 9f, 48f, 2f, rule);
        }

        // What the card was gained by, one line at a time beneath the
        // title, each settling from a larger size into place.
        if (!lists) return;
        for (var i = 0; i < _rewards.Count; i++)
        {
            var age = a - (RewardsFrom + i * RewardEvery);
            // Lines reveal in order, so the first one not yet due ends the loop.
            if (age < 0f) break;
            var u = Math.Clamp(age / RewardPop, 0f, 1f);
            var rewardScale = float.Lerp(2.8f, 2f, EaseOutBack(u));
            ui.TextCentredScaled(cx, band + 36f + 7f + i * RewardPitch, rewardScale, Widgets.Fade(RewardInk(_rewards[i]), alpha * u), _rewards[i]);
        }
    }

    /// <summary>
    /// How far the reward lines have grown the card by now, in lines.
    /// </summary>
    private float RewardsGrown(float age)
    {
        var grown = 0f;
        for (var i = 0; i < _rewards.Count; i++)
        {
            var u = Math.Clamp((age - (RewardsFrom + i * RewardEvery)) / RewardPop, 0f, 1f);
            if (u <= 0f) break;
            // Each line adds a smoothstep of its own pop-in, so the backing grows smoothly instead
            // of jumping a row at a time.
            grown += u * u * (3f - 2f * u);
        }
        return grown;
    }

    public static string RewardText(Quest quest) => $"+{quest.Xp} XP";

    /// <summary>
    /// Overshoots and settles: the card arrives rather than sliding in.
    /// </summary>
    internal static float EaseOutBack(float u)
    {
        // The usual ease-out-back overshoot constant: f(0) = 0 and f(1) = 1, with a peak of about
        // 1.1 between them.
        const float over = 1.70158f;
        var v = u - 1f;
        return 1f + (over + 1f) * v * v * v + over * v * v;
    }

    private void DrawAnnounce(UiRenderer ui, int width, int height, string word, IReadOnlyList<string> lines, float hold)
    {
        var a = _announceAge;
        var gone = PopIn + hold + PopOut;
        var alpha = Math.Clamp(MathF.Min(a / 0.12f, (gone - a) / 0.6f), 0f, 1f);
        if (alpha <= 0f) return;
        var cx = width * 0.5f;
        var cy = height * CardCentre;

        // The backing, as wide as the widest line, fading out to either side.
        var w = MathF.Max(560f, lines.Count == 0 ? 0f : lines.Max(l => BitmapFont.Measure(l, 2)) + 80f);
        // Unlike the quest card, this backing is sized from the lines all at once, because
        // announced lines are not revealed one by one.
        var h = 112f + lines.Count * 30f;
        var y = cy - 48f;
        var panel = Widgets.Panel;
        var bodyAlpha = 0.7f * alpha;
        ui.Rect(cx - w * 0.5f, y, w, h, Widgets.Fade(panel, bodyAlpha));
        const int steps = 45;
        const float stepW = 4f;
        for (var s = 0; s < steps; s++)
        {
            var t = 1f - (s + 0.5f) * stepW / (steps * stepW);
            t = t * t * (3f - 2f * t);
            var fade = Widgets.Fade(panel, bodyAlpha * t);
            ui.Rect(cx + w * 0.5f + s * stepW, y, stepW, h, fade);
            ui.Rect(cx - w * 0.5f - (s + 1) * stepW, y, stepW, h, fade);
        }

        var p = Math.Clamp(a / PopIn, 0f, 1f);
        var stampScale = float.Lerp(StampFrom, WordScale, EaseOutBack(p));
        ui.TextCentredScaled(cx, cy, stampScale, Widgets.Fade(Widgets.Legend, alpha), word);
        var rule = alpha * Math.Clamp((a - PopIn * 0.6f) / 0.25f, 0f, 1f);
        if (rule <= 0f) return;

        var band = MathF.Min(w - 80f, 360f);
        ui.Rect(cx - band * 0.5f, cy + 34f, band, 2f, Widgets.Fade(Widgets.Legend, rule * LeadIn));
        for (var i = 0; i < lines.Count; i++)
            ui.TextCentred(cx, cy + 52f + i * 30f, 2, Widgets.Fade(Widgets.White, rule), lines[i]);
    }

    /// <summary>
    /// The corner: the current objective with its "NEW OBJECTIVE" eyebrow,
    /// or the objective just finished.
    /// </summary>
    private void DrawCorner(UiRenderer ui, float top, string? detail)
    {
        if (_objective is { } o && _objectiveArrived)
        {
            var age = _objectiveAge;
            var arrive = Math.Clamp(age / TrackerIn, 0f, 1f);
            // The tracker slides in from 24 px to the left over TrackerIn.
            var x = 32f + (1f - arrive) * -24f;
            var showing = !_objectiveSilent && age < NewFor;
            var eyebrow = showing ? "NEW OBJECTIVE" : o.Quest.Title.ToUpperInvariant();
            // The eyebrow pulses between 0.44 and 1 alpha at EndLeadIn cycles per second, for as
            // long as it reads "NEW OBJECTIVE".
            var eyebrowAlpha = showing ? 0.72f + 0.28f * MathF.Cos(age * MathF.Tau * EndLeadIn) : 1f;
            var eyebrowColour = showing ? Widgets.Legend : Widgets.Dim;

            // The detail line glows when the count has just moved, then
            // settles back.
            var fresh = 1f - Math.Clamp(_countedAge / CountGlow, 0f, 1f);
            var glow = Vector4.Lerp(Widgets.Dim, Widgets.Legend, fresh * fresh);
            var (fitScale, shown) = Widgets.Fit(o.Objective.Text, 560f, 2, 1);
            DrawTrackerCard(
                ui, x, top, arrive,
                eyebrow, Widgets.Fade(eyebrowColour, arrive * eyebrowAlpha),
                shown, fitScale, Widgets.White,
                detail,
                ticked: false,
                minWidth: 300f,
                padX: 16f,
                stripe: 3f,
                detailColour: glow
            );
            return;
        }

        if (_done is { } d)
        {
            // The done line stays fully opaque for DoneHold, then fades over DoneOut.
            var alpha = Math.Clamp((DoneHold + DoneOut - _doneAge) / DoneOut, 0f, 1f);
            if (alpha <= 0f) return;
            var (fitScale, shown) = Widgets.Fit(d.Objective.Text, 560f, 2, 1);
            DrawTrackerCard(
                ui, 32f, top, alpha,
                "OBJECTIVE COMPLETE", Widgets.Fade(Widgets.GoodText, alpha),
                shown, fitScale, Widgets.GoodText,
                null,
                ticked: true,
                minWidth: 300f,
                padX: 16f,
                stripe: 3f,
                detailColour: Widgets.Dim
            );
        }
    }

    /// <summary>
    /// A card in scaled-down quest type: an eyebrow, a line of objective
    /// text, and an optional detail line.
    /// </summary>
    private static void DrawTrackerCard(UiRenderer ui, float x, float y, float alpha, string eyebrow, Vector4 eyebrowColour, string text, int scale, Vector4 textColour, string? detail, bool ticked, float minWidth, float padX, float stripe, Vector4 detailColour)
    {
        var tick = ticked ? 22f : 0f;
        var textW = MathF.Max(
            BitmapFont.Measure(text, scale),
            detail is null ? 0f : BitmapFont.Measure(detail, 1) - tick
        );
        var w = MathF.Max(minWidth, padX * 2f + tick + textW);
        var h = detail is null ? 58f : 72f;
        ui.Rect(x, y, w, h, Widgets.Fade(Widgets.Panel, 0.8f * alpha));
        ui.RectOutline(x, y, w, h, 1f, Widgets.Fade(Widgets.Border, alpha));
        ui.Rect(x, y, stripe, h, Widgets.Fade(ticked ? Widgets.GoodText : Widgets.Legend, alpha));

        ui.Text(x + padX, y + 12f, 1, eyebrowColour, eyebrow);

        // Text drawn at a smaller fitted scale is moved down 3 px to sit in the same band.
        var textTop = y + 28f + (scale == 2 ? 0f : 3f);
        if (ticked)
        {
            // A stroked tick ahead of the text.
            var tickInk = Widgets.Fade(Widgets.GoodText, alpha);
            var from = new Vector2(x + padX, textTop + 7f);
            var mid = new Vector2(x + padX + 5f, textTop + 12f);
            var end = new Vector2(x + padX + 15f, textTop);
            ui.Line(from, mid, 3f, tickInk);
            ui.Line(mid, end, 3f, tickInk);
        }
        ui.TextShadowed(x + padX + tick, textTop, scale, Widgets.Fade(textColour, alpha), text);

        if (detail is not null)
            ui.Text(x + padX, y + 52f, 1, Widgets.Fade(detailColour, alpha), detail);
    }
}
