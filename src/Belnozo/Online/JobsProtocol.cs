/*
 * Job codes: what a player asks, one to four, and what comes back, one to four.
 */
namespace Belnozo.Online;

public enum JobAsk : byte
{
    Begin = 1,
    Submit = 2,
    Leave = 3,
    Another = 4,
}

public enum JobWhat : byte
{
    Task = 1,
    Verdict = 2,
    Refused = 3,
    Ended = 4,
}
