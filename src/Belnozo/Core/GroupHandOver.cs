using Belnozo.Online;

namespace Belnozo.Core;

// One quest chosen for a group, held until its partners are asked or it is
// begun alone.
public sealed class GroupHandOver
{
    /// <summary>
    /// Quest, Again and AskedAt are set together by Hold and cleared together by Release, so Quest
    /// being non-null stands for the whole set.
    /// </summary>
    public Quest Quest { get; private set; }
    public Action Again { get; private set; }
    public double AskedAt { get; private set; }

    // Still asking: an answer is held, nothing has failed yet. The update may
    // choose again from the same answer, since nothing has looked at its state.
    public bool Asking => Quest != null && !PopupUp;

    // A popup was genuinely handed to the screen stack at least once. Once it
    // has been, there is nothing left to decide, so the offer is not chosen from
    // again whether or not the screen is still up.
    public bool PopupUp { get; private set; }

    public bool Held => Quest is not null;

    // Refuses rather than replacing an answer already held.
    public bool Hold(Quest quest, Action again, double now)
    {
        if (Quest is not null) return false;
        Quest = quest; Again = again; AskedAt = now; PopupUp = false;
        return true;
    }

    /// <summary>
    /// This is ignored when nothing is held, so a late call after Release cannot mark a popup as
    /// shown.
    /// </summary>
    public void PopupOpened() => PopupUp = Quest is not null;

    /// <summary>
    /// This clears every field and hands back the retry action so the caller can run it after the
    /// state is empty. It is null when nothing was held.
    /// </summary>
    public Action Release()
    {
        var again = Again;
        Quest = null; Again = null; PopupUp = false;
        return again;
    }

    // Whether the decision may be taken at all this frame. Online alone is not
    // enough: asking outside play or under another screen would open a partner
    // dialog underneath it.
    public static bool Holds(bool online, bool inPlay, bool grouped, bool screenUp)
        => online && inPlay && grouped && !screenUp;

    // Whether an offer is worth waiting for a partner to answer. An offer with no
    // one who could answer it should be announced alone, or the screen would never
    // appear at all.
    public static bool HasSomebodyToAsk(GqOffer offer)
    {
        // A null entry list counts as nobody to ask. Only entries still in their default state
        // count as someone who could answer.
        if (offer.Entries is null) return false;
        foreach (var e in offer.Entries)
            if (e.State == default) return true;
        return false;
    }

    public HandOverVerdict Judge(GqOffer? offer, double now, bool inPlay, bool screenUp)
    {
        // Once the popup has been shown, or when nothing is held, no verdict is given.
        if (!Asking) return HandOverVerdict.Wait;
        if (!inPlay) return HandOverVerdict.BeginAlone;

        // An offer for some other quest is treated as no answer at all, and only the timeout below
        // applies to it.
        if (offer is GqOffer o && o.Quest == Quest.Id)
        {
            if (o.Refused) return HandOverVerdict.BeginAlone;
            if (o.Open)
            {
                if (!HasSomebodyToAsk(o)) return HandOverVerdict.BeginAlone;
                // When the offer is open but another screen is up, control falls through to the
                // timeout. Waiting past 3 seconds then begins the quest alone instead of stacking
                // a dialog on top.
                if (!screenUp) return HandOverVerdict.ShowPopup;
            }
        }

        // Nobody answered inside the window, so what was chosen still happens
        // alone rather than the screen hanging over it.
        if (now - AskedAt > 3.0) return HandOverVerdict.BeginAlone;
        return HandOverVerdict.Wait;
    }
}
