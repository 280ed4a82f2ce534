/*
 * Town codes: ask kinds one to eight, outcomes from Done at zero, and the three topics an update
 * covers.
 */
namespace Belnozo.Online;

public enum TownAsk : byte
{
    AskBoard = 1,
    AskPerson = 2,
    Accept = 3,
    Abandon = 4,
    TurnIn = 5,
    Contribute = 6,
    AskPodium = 7,
    Travel = 8,
}

public enum TownOutcome : byte { Done = 0, Refused = 1, Stale = 2, TooFast = 3, NotNow = 4, TooFar = 5 }

public enum TownTopic : byte { Home = 1, Board = 2, Travel = 3 }
